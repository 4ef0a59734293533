/*
 * Encrypts or decrypts a whole file into a new output file by streaming it through a
 * BufferEncryptor in chunks of four data packs. The cipher key is the stored key combined with the
 * input file's length. XOR leaves the length unchanged, so the encrypted file derives the same key
 * and decryption mirrors encryption step for step.
 */
using System;
using System.Threading;

namespace VALRELIO.Services.FileService
{
    class FileEncryptor
    {
        public const int MAX_DATAPACK_SIZE = 64 * 1024 - 9;
        private const int RANDOM_RANGE = 192;
        private int _keyInDB = 0;
        public FileEncryptor(int keyInDb)
        {
            _keyInDB = keyInDb;
        }
        public void EncryptFile(string inputFile, string encryptedFile)
        {
            System.IO.FileStream fsIn = null;
            System.IO.FileStream fsOut = null;

            try
            {
                // FileMode.Create overwrites any existing output file.
                fsOut = new System.IO.FileStream(encryptedFile, System.IO.FileMode.Create, System.IO.FileAccess.Write);

                byte[] bBuffer = new byte[MAX_DATAPACK_SIZE * 4];
                fsIn = System.IO.File.OpenRead(inputFile);
                Int64 fileSize = fsIn.Length;
                Int64 lngRead = 0;
                // Starts at position 0, so the pack-based reset of the mask lines up with the
                // start of the file.
                BufferEncryptor encryptor = new BufferEncryptor(BufferEncryptor.GetRealKey(_keyInDB, fsIn.Length), lngRead);

                while (fileSize > 0)
                {
                    // Spins briefly before each chunk read.
                    Thread.SpinWait(200);
                    int nRead = fsIn.Read(bBuffer, 0, bBuffer.Length);
                    if (nRead > 0)
                    {
                        encryptor.EncryptBuffer(ref bBuffer, nRead);
                        lngRead += nRead;
                        fsOut.Write(bBuffer, 0, nRead);
                        // The loop ends once as many bytes as the length read at open time have
                        // been processed.
                        fileSize -= nRead;
                    }
                }
            }
            finally
            {
                // Closes both streams whether the copy finishes or throws.
                if (fsIn != null) fsIn.Close();
                if (fsOut != null) fsOut.Close();
            }
        }

        public void DecryptFile(string inputFile, string decryptedFile)
        {
            System.IO.FileStream fsIn = null;
            System.IO.FileStream fsOut = null;
            try
            {
                fsOut = new System.IO.FileStream(decryptedFile, System.IO.FileMode.Create, System.IO.FileAccess.Write);

                byte[] bBuffer = new byte[MAX_DATAPACK_SIZE * 4];
                fsIn = System.IO.File.OpenRead(inputFile);
                Int64 fileSize = fsIn.Length;
                Int64 lngRead = 0;
                // Uses the encrypted file's length, which equals the plaintext length, so this key
                // matches the one used in EncryptFile.
                BufferEncryptor decryptor = new BufferEncryptor(BufferEncryptor.GetRealKey(_keyInDB, fsIn.Length), lngRead);

                while (fileSize > 0)
                {
                    Thread.SpinWait(200);
                    int nRead = fsIn.Read(bBuffer, 0, bBuffer.Length);
                    if (nRead > 0)
                    {
                        decryptor.DecryptBuffer(ref bBuffer, nRead);
                        lngRead += nRead;
                        fsOut.Write(bBuffer, 0, nRead);
                        fileSize -= nRead;
                    }
                }
            }
            finally
            {
                if (fsIn != null) fsIn.Close();
                if (fsOut != null) fsOut.Close();
            }
        }
    }
}
