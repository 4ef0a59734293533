/*
 * Provides string and key helpers for the file service. It expands a 64-bit id into a 32-byte key
 * and encrypts or decrypts text with RSA providers built from fixed XML key constants. The client
 * and server key pairs are loaded once, when the type is initialized. The public keys are used for
 * encryption and the server private key for decryption.
 */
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
        private const string FILE_CLIENT_RSA_PUBLIC_KEY = "<RSAKeyValue><Modulus>kC6cXTld8CMfnN9QphcxEdynWOsZq/+uQPiY0qPd28g2YPFMQn0G2al0LOqeCZylpfkqF2IEkeQ05EtrcbYJVQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        private const string FILE_CLIENT_RSA_PRIVATE_KEY = "<RSAKeyValue><Modulus>kC6cXTld8CMfnN9QphcxEdynWOsZq/+uQPiY0qPd28g2YPFMQn0G2al0LOqeCZylpfkqF2IEkeQ05EtrcbYJVQ==</Modulus><Exponent>AQAB</Exponent><P>nKWmKoR6AatBUDBcXIqiX09gRQUQSsqGisddCrj630k=</P><Q>66EOI1pY0Eve/2g9qNOPiS6cQ3szOxuXKH/1dXty/a0=</Q><DP>nBQEu6phslYDbrWw4VgUruh04HBKKmseoRpBX1SuSlk=</DP><DQ>lQJ782V+RvPEKVbdr3djDUj5rz8pLdcL56PMMaiJFt0=</DQ><InverseQ>Kukxr9k1CHR/9F1c+j84MHFml1Aw/VOR4gzNTirZSAA=</InverseQ><D>SWRwk8Ov3Z0DaocCNol3oPAA/3ItDzCHMutYX2CqfkUUOqbxlyn84ZON2zFrhVZAEyq11obfU/En6Q+MLxWeAQ==</D></RSAKeyValue>";
        
        /// <summary>
        ///  ServerPri & ServerPub 
        ///  Save in Server App.config
        /// </summary>
        private const string FILE_SERVER_RSA_PUBLIC_KEY = "<RSAKeyValue><Modulus>k89BXj5mNofl/23BkVsp0Gr/iXKqTaKuaqgathsNILZAVpWaWxRRaVhOnO+tCah4YCzQ/sTN/qd3KyHz8IT04Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        private const string FILE_SERVER_RSA_PRIVATE_KEY = "<RSAKeyValue><Modulus>k89BXj5mNofl/23BkVsp0Gr/iXKqTaKuaqgathsNILZAVpWaWxRRaVhOnO+tCah4YCzQ/sTN/qd3KyHz8IT04Q==</Modulus><Exponent>AQAB</Exponent><P>m42mq3uqErrUfXzVVirPHMoxaDYsVzVzicTlKdezUE8=</P><Q>80F/C1HMmxd+dntCxtyBYuORyuU5gLO88MNj9Wkqa88=</Q><DP>bWtS1kWC+PHbDvqExrwOPF4uKvQQdLfwsfSCjtBgHhk=</DP><DQ>YkhxOzKWl4cbimVs6ooHINxPeIm6/Pwh96kKRwpxoFM=</DQ><InverseQ>X+0Coo7svxkxsUtGu8NnDPFwg8RjohPXT57gFvWtsy4=</InverseQ><D>FyT+4Vj3/FXvR73R74bM11vJw6X20M1GbmEAPb+ioJpqqgB1Kzmh4gXumZ0/aX6I7LbpCC9YbSgCiyVUuGSA2Q==</D></RSAKeyValue>";

        /// <summary>
        /// 将长整体（文件ID）加密成3DES的加密Key值
        /// </summary>
        /// <param name="key">long</param>
        public static byte[] Int64To3DesKey(long key)
        {
            // The bytes are preset to 0..31, so the middle positions 8..23 keep those values after
            // the id bytes are copied in.
            byte[] result = new byte[32];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = (byte)i;
            }
            // The eight bytes of the id, in the machine's byte order, are written to the front and
            // mirrored at the back. For example, key 1 on a little-endian machine gives
            // result[0]=1 and result[31]=1, zeros at 1..7 and 24..30, and 8..23 unchanged.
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
        /// <summary>
        /// Built once from the XML constants when the type is initialized and shared by every
        /// caller.
        /// </summary>
        internal static RSACryptoServiceProvider ClientPri  = RSA.XmlToRSAProvider(FILE_CLIENT_RSA_PRIVATE_KEY);
        internal static RSACryptoServiceProvider ClientPub  = RSA.XmlToRSAProvider(FILE_CLIENT_RSA_PUBLIC_KEY);
        internal static RSACryptoServiceProvider ServerPub  = RSA.XmlToRSAProvider(FILE_SERVER_RSA_PUBLIC_KEY);
        internal static RSACryptoServiceProvider ServerPri  = RSA.XmlToRSAProvider(FILE_SERVER_RSA_PRIVATE_KEY);
        public static string RSAEncryptByClientPublicKey(string plainText, ushort algorithm = 1)
        { 
            // Null or empty input returns an empty string without calling the RSA helper.
            if (string.IsNullOrEmpty(plainText)) 
            {
                return string.Empty;
            }
            // Encrypts with the client public key, passing the algorithm value through to the
            // helper.
            return RSA.RSAEncryptLongString(plainText, ClientPub, algorithm);  //encrypt by client
        } 

        public static string RSAEncryptByServerPublicKey(string plainText, ushort algorithm = 1)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return string.Empty;
            }
            // Encrypts with the server public key, so only RSADecryptByServerPrivateKey here can
            // reverse it.
            return RSA.RSAEncryptLongString(plainText, ServerPub, algorithm);   //encrypt by server
        }

        public static string RSADecryptByServerPrivateKey(string cipherText)
        {
            // Null or empty ciphertext returns an empty string, so an empty result does not show
            // whether decryption ran.
            if (string.IsNullOrEmpty(cipherText))
            {
                return string.Empty;
            }
            return RSA.RSADecryptLongString(cipherText, ServerPri);
        } 
#endregion
    }
}
