using System;
using System.Text;
using System.Security.Cryptography;

using VALRELIO.Runtime.Common;
using RSA = VALRELIO.Runtime.Common.RSA;

namespace VALRELIO.Services.FileService
{
    /// <summary>
    /// 字符串编码各种方式在本项目中的使用范围、密钥获取位置、使用方式：
    /// 《VALRELIO_FS_3.2_设计书.docx》中《5.3密钥传递规范》
    /// </summary>
    internal class StringEncryptor
    {
        /// <summary>
        /// ClientPri & ClientPub 
        /// Save in Client App.config
        /// </summary>
        private const string FILE_CLIENT_RSA_PUBLIC_KEY = "<RSAKeyValue><Modulus>pNVOpGHes1Q1zZh7LRp6O1q63R5uWPBOZ0F3bXpPU+WurB5QsvSYuM5v+cvVsQAUZRFH0zg+CCzA3e8XAWpN+w==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        private const string FILE_CLIENT_RSA_PRIVATE_KEY = "<RSAKeyValue>CLIENT_RSA_PRIVATE_KEY_PLACEHOLDER</RSAKeyValue>";
        
        /// <summary>
        ///  ServerPri & ServerPub 
        ///  Save in Server App.config
        /// </summary>
        private const string FILE_SERVER_RSA_PUBLIC_KEY = "<RSAKeyValue><Modulus>z68LTPSMiyBWb4cHT/PI+U0lShvltzykN4Q7cv1g67IGI9w/0QmEJTfabp8fjU3RO6pnCV00/BXQ8zdG/eO3Sw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        private const string FILE_SERVER_RSA_PRIVATE_KEY = "<RSAKeyValue>SERVER_RSA_PRIVATE_KEY_PLACEHOLDER</RSAKeyValue>";

        /// <summary>
        /// 将长整体（文件ID）加密成3DES的加密Key值
        /// </summary>
        /// <param name="key">long</param>
        public static byte[] Int64To3DesKey(long key)
        {
            byte[] result = new byte[32];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = (byte)i;
            }
            byte[] temp = BitConverter.GetBytes(key);
            for (int i = 0; i < temp.Length; i++)
            {
                if (i < (result.Length))
                {
                    result[i] = temp[i];
                    result[result.Length - 1 - i] = temp[i];
                }
            }
            return result;
        }

#region 使用 RSA 进行加解密的部分
        internal static RSACryptoServiceProvider ClientPri  = RSA.XmlToRSAProvider(FILE_CLIENT_RSA_PRIVATE_KEY);
        internal static RSACryptoServiceProvider ClientPub  = RSA.XmlToRSAProvider(FILE_CLIENT_RSA_PUBLIC_KEY);
        internal static RSACryptoServiceProvider ServerPub  = RSA.XmlToRSAProvider(FILE_SERVER_RSA_PUBLIC_KEY);
        internal static RSACryptoServiceProvider ServerPri  = RSA.XmlToRSAProvider(FILE_SERVER_RSA_PRIVATE_KEY);
        public static string RSAEncryptByClientPublicKey(string plainText, ushort algorithm = 1)
        { 
            if (string.IsNullOrEmpty(plainText)) 
            {
                return string.Empty;
            }
            return RSA.RSAEncryptLongString(plainText, ClientPub, algorithm);  //encrypt by client
        } 

        public static string RSAEncryptByServerPublicKey(string plainText, ushort algorithm = 1)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return string.Empty;
            }
            return RSA.RSAEncryptLongString(plainText, ServerPub, algorithm);   //encrypt by server
        }

        public static string RSADecryptByServerPrivateKey(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return string.Empty;
            }
            return RSA.RSADecryptLongString(cipherText, ServerPri);
        } 
#endregion
    }
}
