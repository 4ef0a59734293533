/*
 * Shared base for file-service clients: the explicit IFileServiceClient and
 * IAdvanceFileServiceClient members only forward to protected methods, four of which are abstract
 * and supplied by a transport subclass. Download URLs are built here from a relative handler path
 * plus a random key that the subclass fetches. RandomStrToKey turns the server's two-part random
 * string into that algo-prefixed key. The default file-information path reads the record through
 * FileManager and maps it into a GetFileInfoResult.
 */
using System;
using System.IO;
using System.Web;
using VALRELIO.Runtime.Common;
using VALRELIO.Services.AccessGate.Api;

namespace VALRELIO.Services.FileService.Core.Client
{
    public abstract class AbstractFileServiceClient : IFileServiceClient, IAdvanceFileServiceClient
    {
        #region Request parameters

        /// <summary>
        /// Sent as the act value: the two upload codes go to the upload handler,
        /// Act_UrlDownload_GetRndStr to the download handler, and the two GetPlatFileInfo codes to
        /// the information handler.
        /// </summary>
        protected const string Act_BrowserUpload = "11";
        protected const string Act_PrepareBrowserUpload = "12";
        protected const string Act_UrlDownload_GetRndStr = "13";
        protected const string Act_GetPlatFileInfo = "2";
        protected const string Act_GetPlatFileInfo_GetRndStr = "17";
        protected const string RelativeDownloadUrl = "/Services/FileService/urlDownload.ashx";
        protected const string RelativeUploadUrl = "/Services/FileService/browserUpload.ashx";
        protected const string RelativeGetInfoUrl = "/Services/FileService/information.ashx";

        /// <summary>
        /// PERMISSION_ALGO_3DES_RANDOM is both sent as the algo parameter and prepended to the key
        /// that RandomStrToKey returns.
        /// </summary>
        protected const string PERMISSION_ALGO_DEBUG = "0600";
        protected const string PERMISSION_ALGO_3DES_RANDOM = "0601";
        protected const string PERMISSION_ALGO_FORMS_ATUH = "0602";

        //策略二，校验三次密文
        protected const string PERSSION_3DES_KEY_BASE64_ALOG_0601 = "jh8I/oHMc773zf/UMXjDVqKd9ytwJ6UkxgxcwQw9L+e=";
        #endregion

        protected abstract Stream DownloadFile(DownloadFileParameterInfo parameterInfo);
        protected abstract int DownloadFile(DownloadFileParameterInfo parameterInfo,string saveToFileName);
        protected abstract string GetDownloadRandomKey(long fileId);
        protected abstract UploadResult UploadFile(UploadFileParameterInfo parameterInfo);
        

        #region IFileServiceClient Members

        UploadResult IFileServiceClient.UploadFile(UploadFileParameterInfo parameterInfo)
        {
            return this.UploadFile(parameterInfo);
        }
        
        /// <summary>
        /// GetDownloadUrl is not virtual, so this always runs the base implementation, which still
        /// calls the subclass's GetDownloadRandomKey.
        /// </summary>
        string IFileServiceClient.GetDownloadUrl(DownloadFileParameterInfo parameterInfo)
        {
            return GetDownloadUrl(parameterInfo); 
        }

        GetFileInfoResult IFileServiceClient.GetFileInformation(GetFileInfoParameterInfo parameterInfo)
        {
            return this.GetFileInformation(parameterInfo);
        }

        Stream IAdvanceFileServiceClient.DownloadFile(DownloadFileParameterInfo parameterInfo)
        {
            return this.DownloadFile(parameterInfo);
        }

        int IAdvanceFileServiceClient.DownloadFile(DownloadFileParameterInfo parameterInfo, string saveToFileName)
        {
            return this.DownloadFile(parameterInfo, saveToFileName);
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Expects randomStr as "A|B", both parts in the '.'-for-'+' Base64 form. A is decrypted
        /// with the built-in key to give Base64 text of a per-message key, B is decrypted with that
        /// key to get the plain random value, and the plain value is re-encrypted with the built-in
        /// key and prefixed with algo. Without a '|', IndexOf gives -1 and Substring throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        protected string RandomStrToKey(string algo,string randomStr)
        {
            //使用内置3DES秘钥解密

            byte[] _bytes3DesKey = System.Convert.FromBase64String(PERSSION_3DES_KEY_BASE64_ALOG_0601);

            int seperatorPosition = randomStr.IndexOf("|");

            string msg_key = MyUrlBase64ToStdBase64( randomStr.Substring(0,seperatorPosition));
            
            // Takes everything after the first '|': for "abc|def" the separator is at 3, so this
            // reads from index 4 for 7-3-1 = 3 characters, giving "def"; any later '|' stays in
            // this part.
            string msg_rnd = MyUrlBase64ToStdBase64(randomStr.Substring(seperatorPosition+1,randomStr.Length-seperatorPosition-1));

            //step1解密
            string msg_key_plain = RSA.Decrypt_3DES(msg_key, _bytes3DesKey);

            //step2
            byte[] bytes_msg_key_plain = System.Convert.FromBase64String(msg_key_plain);

            //step3解密
            string plain = RSA.Decrypt_3DES(msg_rnd, bytes_msg_key_plain);

            // Encrypted under the built-in key, not the per-message one; the result is returned as
            // "0601" followed by the ciphertext.
            string encryptedRand = RSA.Encrypt_3DES(plain,ref _bytes3DesKey,false);

            return algo + encryptedRand;
        }

        /// <summary>
        /// Only '.' becomes '+'; '/' and '=' are left alone, so "ab.c=" becomes "ab+c=".
        /// </summary>
        protected static string MyUrlBase64ToStdBase64(string s)
        {
            return s.Replace(".", "+");
        }

        protected static string MyStdBase64ToUrlBase64(string s)
        {
            return s.Replace("+", ".");
        }

        /// <summary>
        /// Returns a relative URL and costs one key fetch per call. For Id 42, ViewGuid "g" and key
        /// k it yields "/Services/FileService/urlDownload.ashx?FileID=42&amp;ViewGuid=g&amp;Key="
        /// plus k URL-encoded as UTF-8; ViewGuid and EditGuid are appended as they are.
        /// </summary>
        protected string GetDownloadUrl(DownloadFileParameterInfo parameterInfo)
        {

            string rndKey = GetDownloadRandomKey(parameterInfo.Id);

            System.Text.StringBuilder sb = new System.Text.StringBuilder(RelativeDownloadUrl, 1000);

            sb.Append("?FileID=").Append(parameterInfo.Id).Append("&ViewGuid=").Append(parameterInfo.ViewGuid).Append("&Key=").Append(HttpUtility.UrlEncode(rndKey, System.Text.Encoding.UTF8));
            if (parameterInfo.DeleteAfterDownload)
            {
                sb.Append("&del=").Append(1).Append("&EditGuid=").Append(parameterInfo.EditGuid);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Checks run in order and the first match sets the message: no record or FileID below 1,
        /// then Deleted == 1, then UploadFinished == 0. IsSuccess is true only when no message was
        /// set, and ErrorCode is always 0.
        /// </summary>
        protected virtual GetFileInfoResult GetFileInformation(GetFileInfoParameterInfo parameterInfo)
        {
            string errmsg = string.Empty;

            ServerFileInfo serverFileInfo = FileManager.GetFileInformation(parameterInfo.Id, parameterInfo.GetTheDiskFileMD5);

            if (serverFileInfo == null
                || serverFileInfo.FileID < 1
                )
            {
                errmsg = "服务端文件不存在，请联系管理员！";
            }
            else if (serverFileInfo.Deleted == 1)
            {
                errmsg = "服务端文件不存在，可能已被删除，请联系管理员！";
            }
            else if (serverFileInfo.UploadFinished == 0)
            {
                errmsg = "服务端文件不存在，可能已被删除或者磁盘文件损坏，请联系管理员！";
            }
           

            // Data is filled whenever a record came back, even a failing one, so a deleted file
            // yields IsSuccess false with its Data. Times are OLE Automation dates read with
            // FromOADate, and FileEncrypt is true for any nonzero algorithm code.
            return new GetFileInfoResult()
            {
                IsSuccess = string.IsNullOrEmpty(errmsg),
                ErrorMessage = errmsg,
                ErrorCode = 0,
                Data = serverFileInfo == null ? null : new ResultData()
                {
                    Id = serverFileInfo.FileID,
                    ViewGuid = serverFileInfo.ViewGUID,
                    ServerFileMD5 = serverFileInfo.ServerFileMD5,
                    CreateTimeUTC = DateTime.FromOADate(serverFileInfo.CreateTime),
                    FileDesc = serverFileInfo.FileDesc,
                    FileEncrypt = (serverFileInfo.FileEncryptAlgo != 0),
                    FileSize = serverFileInfo.FileSize,
                    FileVerStr = serverFileInfo.FileVerStr,
                    OriginalName = serverFileInfo.OrigenalFileName,
                    ModifiedTimeUTC = DateTime.FromOADate(serverFileInfo.ModifyTime)
                }
            };
        }

        #endregion
    }
}
