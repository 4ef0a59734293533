// Stand-in for the maker's VALRELIO.Runtime.Common.RSA: RSA (PKCS#1 v1.5) and 3DES on base64 text.
// A 3DES key array holds 32 bytes: 24 of key, then 8 of IV.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VALRELIO.Runtime.Common
{
    public static class RSA
    {
        public static RSACryptoServiceProvider XmlToRSAProvider(string xmlKey)
        {
            var provider = new RSACryptoServiceProvider();
            provider.FromXmlString(xmlKey);
            return provider;
        }

        public static string RSAEncryptByteArray(byte[] data, RSACryptoServiceProvider provider)
        {
            return Convert.ToBase64String(provider.Encrypt(data, false));
        }

        public static byte[] RSADecryptByteArray(string cipherBase64, RSACryptoServiceProvider provider)
        {
            return provider.Decrypt(Convert.FromBase64String(cipherBase64), false);
        }

        /// <summary>Encrypts the UTF-8 text in blocks that fit the key; algorithm 1 is PKCS#1 v1.5, the only one known.</summary>
        public static string RSAEncryptLongString(string plainText, RSACryptoServiceProvider provider, ushort algorithm)
        {
            return Convert.ToBase64String(Transform(Encoding.UTF8.GetBytes(plainText), provider.KeySize / 8 - 11, block => provider.Encrypt(block, false)));
        }

        public static string RSADecryptLongString(string cipherText, RSACryptoServiceProvider provider)
        {
            return Encoding.UTF8.GetString(Transform(Convert.FromBase64String(cipherText), provider.KeySize / 8, block => provider.Decrypt(block, false)));
        }

        private static byte[] Transform(byte[] data, int blockSize, Func<byte[], byte[]> transformBlock)
        {
            var output = new MemoryStream();
            for (int offset = 0; offset < data.Length; offset += blockSize)
            {
                byte[] block = new byte[Math.Min(blockSize, data.Length - offset)];
                Array.Copy(data, offset, block, 0, block.Length);
                byte[] result = transformBlock(block);
                output.Write(result, 0, result.Length);
            }
            return output.ToArray();
        }

        /// <summary>With makeNewKey, fills key with new random bytes before it is used.</summary>
        public static string Encrypt_3DES(string plainText, ref byte[] key, bool makeNewKey)
        {
            if (makeNewKey)
            {
                RandomBytes(key);
            }
            byte[] data = Encoding.UTF8.GetBytes(plainText);
            using (var des = TripleDES.Create())
            using (var encryptor = des.CreateEncryptor(Part(key, 0, 24), Part(key, 24, 8)))
            {
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        public static string Decrypt_3DES(string cipherBase64, byte[] key)
        {
            byte[] data = Convert.FromBase64String(cipherBase64);
            using (var des = TripleDES.Create())
            using (var decryptor = des.CreateDecryptor(Part(key, 0, 24), Part(key, 24, 8)))
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        private static byte[] Part(byte[] key, int offset, int length)
        {
            byte[] part = new byte[length];
            Array.Copy(key, offset, part, 0, length);
            return part;
        }

        public static void RandomBytes(byte[] buffer)
        {
            using (var random = new RNGCryptoServiceProvider())
            {
                random.GetBytes(buffer);
            }
        }
    }
}
