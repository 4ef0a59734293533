/*
 * Holds the metadata of one stored file, works out where that file lives on disk, and converts a
 * fixed set of its string fields between plaintext and 3DES ciphertext for transport. A normal
 * file's location is built from the storage directory chosen by StorageDirID, a sanitised
 * AppNamespace and RandomPath. A temporary upload's location comes from UploadTempSavePath, and in
 * both cases ServerFileName is appended. TryDecryptClientPostData unwraps a 3DES key that the
 * client encrypted for the server's RSA key. TryEncryptServerResponseData makes a fresh key, wraps
 * it for the client's RSA key and encrypts the same fields.
 */
using System;
using System.Web;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Cryptography;

using VALRELIO.Runtime.Common;
using RSA = VALRELIO.Runtime.Common.RSA;



namespace VALRELIO.Services.FileService
{
    public class ServerFileInfo
    {
        public bool IsUploadTemp { get; set; }
        public string UploadTempSavePath { get; set; }

        public long FileID { get; set; }
        public string StorageDirID { get; set; }
        public string AppNamespace { get; set; }
        /// <summary>
        /// Turns AppNamespace into a single directory name by replacing each of nine path-unsafe
        /// characters with "_". For example, "app/sub:1" becomes "app_sub_1". AppNamespace must not
        /// be null, or the first Replace throws.
        /// </summary>
        public string AppPath
        {
            get
            {
                string safe_ns = this.AppNamespace;
                safe_ns = safe_ns.Replace(":", "_");
                safe_ns = safe_ns.Replace("\"", "_");
                safe_ns = safe_ns.Replace("<", "_");
                safe_ns = safe_ns.Replace(">", "_");
                safe_ns = safe_ns.Replace("\\", "_");
                safe_ns = safe_ns.Replace("/", "_");
                safe_ns = safe_ns.Replace("|", "_");
                safe_ns = safe_ns.Replace("?", "_");
                safe_ns = safe_ns.Replace("*", "_");

                return safe_ns;
            }
        }
        /// <summary>
        /// Last directory level under AppPath, which UploadHandler fills with a number from 0 to
        /// 126.
        /// </summary>
        public string RandomPath { get; set; }
        public Double CreateTime { get; set; }
        public Double ModifyTime { get; set; }
        public DateTime UploadTime { get; set; }
        public string UploadIp { get; set; }
        public string UploadIpV6 { get; set; }
        /// <summary>
        /// 1 when the upload is complete, 0 otherwise.
        /// </summary>
        public int UploadFinished { get; set; }
        public Int64 FileSize { get; set; }
        public string FileDesc { get; set; }
        public string ServerFileName { get; set; }
        public string ServerFileNameID { get; set; }
        public string OrigenalFileName { get; set; }
        public Int64 OrigenalFileSize { get; set; }
        public string FileExtendAttribute { get; set; }
        public string FileHash { get; set; }
        public string FileHashAlgo { get; set; }
        public string FileSamplingHash { get; set; }
        public Int32 FileEncryptAlgo { get; set; }
        public string FileEncryptParam { get; set; }
        public string ViewGUID { get; set; }
        public string EditGUID { get; set; }
        public short Active { get; set; }
        public short Deleted { get; set; }
        // custom encryptions
        public string EncryptCustomAlgo { get; set; }
        public string EncryptCustomAlgoParam { get; set; }
        public string FileVerStr { get; set; }
        public string ServerFileMD5 { get; set; }
        /// <summary>
        /// Path.Combine returns ServerFileName alone when it is rooted, which is why the upload
        /// handler refuses rooted temporary names.
        /// </summary>
        public string FileSavePathNameOnDisk
        {
            get
            {
                return Path.Combine(this.FileSaveDirOnDisk, this.ServerFileName);
            }
        }
        public string FileSaveDirOnDisk
        {
            get
            {
                // Example for a normal file: storage directory "D:\data", AppNamespace "app:1" and
                // RandomPath "42" give "D:\data\app_1\42". Temporary uploads use the directory
                // FileManager derives from UploadTempSavePath.
                if (!this.IsUploadTemp)
                {
                    string storageDir = FileManager.GetStorageDataFilesDirectory(this.StorageDirID);
                    string appDir = this.AppPath + System.IO.Path.DirectorySeparatorChar + RandomPath;
                    return Path.Combine(storageDir, appDir);
                }
                else

                {
                    return FileManager.GetTempFileDirOnDisk(this.UploadTempSavePath);
                }
            }
        }

        // encrypt related
        public string FormDataEncryptAlgorithm { get; set; }
        /// <summary>
        /// Holds the RSA-wrapped 3DES key. On input it is the client's key, and after
        /// TryEncryptServerResponseData it is the newly generated one.
        /// </summary>
        public string FormDataEncryptKey { get; set; }
        /// <summary>
        /// The client's RSA public key in XML form, used to wrap the response key.
        /// </summary>
        public string ClientRSAPublicKey { get; set; }

        /// <summary>
        /// Handles only the RSA3DES algorithm: it decrypts the key with the server's private key,
        /// then decrypts each listed non-empty field in place. With any other algorithm, or none,
        /// the fields are left as they are. Decryption errors propagate to the caller. When it
        /// completes, it empties the three encryption fields and returns true, so a later
        /// TryEncryptServerResponseData on this object falls back to StringEncryptor.ClientPub.
        /// </summary>
        public bool TryDecryptClientPostData()
        {
            if (!String.IsNullOrEmpty(this.FormDataEncryptAlgorithm))
            {
                string algo = this.FormDataEncryptAlgorithm;
                if (algo == ConstDefine.VALRELIO_FS_FORM_DATA_ENCRYPT_ALGORITHM_RSA3DES)
                {
                    byte[] desKey = RSA.RSADecryptByteArray(this.FormDataEncryptKey, StringEncryptor.ServerPri);

                    if (!String.IsNullOrEmpty(this.FileEncryptParam))
                    {
                        this.FileEncryptParam = RSA.Decrypt_3DES(this.FileEncryptParam, desKey);
                    }
                    if (!String.IsNullOrEmpty(this.ServerFileNameID))
                    {
                        this.ServerFileNameID = RSA.Decrypt_3DES(this.ServerFileNameID, desKey);
                    }

                    if (!String.IsNullOrEmpty(this.OrigenalFileName))
                    {
                        this.OrigenalFileName = RSA.Decrypt_3DES(this.OrigenalFileName, desKey);
                    }

                    if (!String.IsNullOrEmpty(this.EditGUID))
                    {
                        this.EditGUID = RSA.Decrypt_3DES(this.EditGUID, desKey);
                    }
                    if (!String.IsNullOrEmpty(this.ViewGUID))
                    {
                        this.ViewGUID = RSA.Decrypt_3DES(this.ViewGUID, desKey);
                    }

                    if (!String.IsNullOrEmpty(this.EncryptCustomAlgo))
                    {
                        this.EncryptCustomAlgo = RSA.Decrypt_3DES(this.EncryptCustomAlgo, desKey);
                    }
                    if (!String.IsNullOrEmpty(this.EncryptCustomAlgoParam))
                    {
                        this.EncryptCustomAlgoParam = RSA.Decrypt_3DES(this.EncryptCustomAlgoParam, desKey);
                    }

                    if (!String.IsNullOrEmpty(this.FileDesc))
                    {
                        this.FileDesc = RSA.Decrypt_3DES(this.FileDesc, desKey);
                    }

                    if (!String.IsNullOrEmpty(this.FileExtendAttribute))
                    {
                        this.FileExtendAttribute = RSA.Decrypt_3DES(this.FileExtendAttribute, desKey);
                    }
                }
            }

            this.FormDataEncryptAlgorithm = "";
            this.FormDataEncryptKey = "";
            this.ClientRSAPublicKey = "";
            return true;
        }
        /// <summary>
        /// The algorithm is fixed to the RSA3DES constant rather than taken from the request, so
        /// this path runs whenever that constant is non-empty. Each call makes a new 32-byte random
        /// key and wraps it into FormDataEncryptKey, then encrypts the same fields the decrypt
        /// method handles. Calling it twice would encrypt fields that are already encrypted, so the
        /// handler calls it once, just before building a response.
        /// </summary>
        public bool TryEncryptServerResponseData()
        {
            string reqSrvResEncrAlgo = ConstDefine.VALRELIO_FS_FORM_DATA_ENCRYPT_ALGORITHM_RSA3DES;

            if (!String.IsNullOrEmpty(reqSrvResEncrAlgo))
            {
                if (reqSrvResEncrAlgo == ConstDefine.VALRELIO_FS_FORM_DATA_ENCRYPT_ALGORITHM_RSA3DES)
                {
                    byte[] desKey = new byte[32];
                    RSA.RandomBytes(desKey);

                    this.FormDataEncryptAlgorithm = reqSrvResEncrAlgo;
                    RSACryptoServiceProvider clientRsa;
                    // Uses the key the client supplied in XML when there is one, otherwise the
                    // shared StringEncryptor.ClientPub.
                    if (!String.IsNullOrEmpty(this.ClientRSAPublicKey))
                    {
                        clientRsa = RSA.XmlToRSAProvider(this.ClientRSAPublicKey);
                    }
                    else
                    {
                        clientRsa = StringEncryptor.ClientPub;
                    }
                    this.FormDataEncryptKey = RSA.RSAEncryptByteArray(desKey, clientRsa);

                    // Empty fields stay empty instead of being encrypted, the same rule the
                    // decrypt method applies.
                    if (!String.IsNullOrEmpty(this.FileEncryptParam))
                    {
                        this.FileEncryptParam = RSA.Encrypt_3DES(this.FileEncryptParam, ref desKey, false);
                    }
                    if (!String.IsNullOrEmpty(this.ServerFileNameID))
                    {
                        this.ServerFileNameID = RSA.Encrypt_3DES(this.ServerFileNameID, ref desKey, false);
                    }

                    if (!String.IsNullOrEmpty(this.OrigenalFileName))
                    {
                        this.OrigenalFileName = RSA.Encrypt_3DES(this.OrigenalFileName, ref desKey, false);
                    }

                    if (!String.IsNullOrEmpty(this.EditGUID))
                    {
                        this.EditGUID = RSA.Encrypt_3DES(this.EditGUID, ref desKey, false);
                    }
                    if (!String.IsNullOrEmpty(this.ViewGUID))
                    {
                        this.ViewGUID = RSA.Encrypt_3DES(this.ViewGUID, ref desKey, false);
                    }

                    if (!String.IsNullOrEmpty(this.EncryptCustomAlgo))
                    {
                        this.EncryptCustomAlgo = RSA.Encrypt_3DES(this.EncryptCustomAlgo, ref desKey, false);
                    }
                    if (!String.IsNullOrEmpty(this.EncryptCustomAlgoParam))
                    {
                        this.EncryptCustomAlgoParam = RSA.Encrypt_3DES(this.EncryptCustomAlgoParam, ref desKey, false);
                    }

                    if (!String.IsNullOrEmpty(this.FileDesc))
                    {
                        this.FileDesc = RSA.Encrypt_3DES(this.FileDesc, ref desKey, false);
                    }

                    if (!String.IsNullOrEmpty(this.FileExtendAttribute))
                    {
                        this.FileExtendAttribute = RSA.Encrypt_3DES(this.FileExtendAttribute, ref desKey, false);
                    }
                    return true;
                }

            }
            return false;
        }
    }
}
