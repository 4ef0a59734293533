/*
 * Handles the two kinds of request in a chunked file upload and answers each one with a small XML
 * document that carries Ret, Err and Msg attributes and the file's metadata. ProcessRequest
 * chooses the flow from the act parameter. The first request reserves a file ID, fills a
 * ServerFileInfo from form fields, decrypts those fields, writes the first chunk to a new or
 * truncated disk file and inserts the database record. Each later request reloads that record by
 * FileID and appends its chunk at the client's PartPosition. The helper methods report failure
 * through the ref strings ret, err and msg and return an empty path, which their callers check
 * before going on.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

using VALRELIO.Services.FileService;
using VALRELIO.Services.FileService.Core.DAL;

using VALRELIO.Services;
using VALRELIO.Runtime.Common;
using VALRELIO.Runtime.Common.Logging;

namespace VALRELIO.Services.FileService.Core.HttpHandler
{
    /// <summary>
    /// IRequiresSessionState makes ASP.NET load session state for these requests, although the code
    /// below reads only form fields, query values and posted files.
    /// </summary>
    public class UploadHandler : IHttpHandler, IRequiresSessionState
    {
        #region IsReusable 成员

        /// <summary>
        /// Because this returns true, ASP.NET may serve many requests with one instance. The class
        /// has no fields, so all per-request state lives in locals and in the ServerFileInfo passed
        /// by ref.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }

        #endregion

        

        /// <summary>
        /// Writes the request's first posted file to fileInfo.FileSavePathNameOnDisk and creates
        /// the directory if needed. On success it returns the path and leaves ret, err and msg
        /// untouched. On any exception it logs, sets ret "-1" and err "0", puts a message in msg
        /// and returns an empty string.
        /// </summary>
        private string CreateNewFile(HttpContext context, ref ServerFileInfo fileInfo, ref string ret, ref string err, ref string msg)
        {
            FileStream fsSaveFile = null;
            try
            {
                // Files[0] throws when the request carries no file, and the catch below turns that
                // into ret "-1".
                HttpPostedFile file = context.Request.Files[0];
                string SavePath = fileInfo.FileSavePathNameOnDisk;
                string saveDirPath = fileInfo.FileSaveDirOnDisk;
                if (!Directory.Exists(saveDirPath))
                {
                    Directory.CreateDirectory(saveDirPath);
                }
                // An existing file is truncated rather than appended to, so a repeated first
                // request starts again from zero bytes. FileShare.None stops other opens of the
                // file while it is being written.
                if (File.Exists(SavePath))
                {
                    fsSaveFile = new FileStream(SavePath, FileMode.Truncate, FileAccess.Write, FileShare.None);
                }
                else
                {
                    fsSaveFile = new FileStream(SavePath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                }
                // The whole chunk is buffered in memory, and its size is the posted ContentLength.
                int fileLength = file.ContentLength;
                byte[] fileData = new byte[fileLength];
                file.InputStream.Read(fileData, 0, fileLength);
                fsSaveFile.Write(fileData, 0, fileLength);

                fsSaveFile.Flush();
                fsSaveFile.Close();

                return SavePath;
            }
            catch (Exception e)
            {
                // A lambda cannot capture a ref parameter, so the log callback uses this local
                // copy of the reference.
                var fileInfoBackup = fileInfo;
                VALRELIOLogManager.GetLogger(typeof(UploadHandler)).WriteExceptionLog(e, m => m("文件服务,文件上传 CreateNewFile exception: fileID={0}", fileInfoBackup.FileID));
                ret = "-1";
                err = "0";

                // An access-rights failure gets a fixed message for the client, and any other
                // exception returns its own text.
                if (e is UnauthorizedAccessException)
                {// 文件服务器上名称相同的文件无法被替换
                    msg = "无权写入服务端文件存储目录，请联系管理员";
                }
                else
                {
                    // 返回具体的错误信息
                    msg = e.Message;
                }
            }
            finally
            {
                // Closes the stream if an exception left it open. On success it has already been
                // closed above.
                if (fsSaveFile != null) fsSaveFile.Close();
            }
            return "";
        }

        

        /// <summary>
        /// Writes one later chunk into the file already on disk, opening it with OpenOrCreate so
        /// that a missing file is recreated. Chunks of temporary uploads may be decrypted first. On
        /// success it sets ret "1", err "0" and an empty msg and returns the path. Failure is
        /// handled the same way as in CreateNewFile.
        /// </summary>
        private string SavePartFileData(HttpContext context, ServerFileInfo fileInfo, long PartPosition, ref string ret, ref string err, ref string msg)
        {
            HttpFileCollection files = context.Request.Files;
            StreamWriter sw = null;
            try
            {
                HttpPostedFile file = files[0];
                string SavePath = fileInfo.FileSavePathNameOnDisk;
                string saveDirPath = fileInfo.FileSaveDirOnDisk;
                if (!Directory.Exists(saveDirPath))
                {
                    Directory.CreateDirectory(saveDirPath);
                }
                // The StreamWriter only wraps the FileStream, and all writes go through BaseStream
                // as raw bytes.
                sw = new StreamWriter(new FileStream(SavePath, FileMode.OpenOrCreate, FileAccess.Write));
                int fileLength = file.ContentLength;
                byte[] fileData = new byte[fileLength];
                file.InputStream.Read(fileData, 0, fileLength);
                // decrypt
                if (fileInfo.IsUploadTemp)
                {
                    // A missing key parses as -1 and is skipped, while a non-numeric value throws
                    // and the catch reports it as ret "-1". Only a positive key decrypts the
                    // buffer, in place and over its whole length.
                    int iTempEncrKey = int.Parse(context.Request["UploadTempEncryptKey"] ?? "-1");
                    if (iTempEncrKey > 0)
                    {
                        BufferEncryptor encryptor = new BufferEncryptor(iTempEncrKey, 0);
                        encryptor.DecryptBuffer(ref fileData, fileData.Length);// 临时加解密方法
                    }
                }
                // Resume rule: when the client sends a positive PartPosition and the file is
                // longer, the excess is cut off before the chunk is appended at the end. Example:
                // a 300-byte file with PartPosition 200 is cut to 200 bytes and the chunk is
                // written from byte 200. A 150-byte file, or a PartPosition of 0 or -1, is not
                // cut, and the chunk goes at the current end.
                if (PartPosition > 0 && sw.BaseStream.Length > PartPosition)
                { // 前次写入过文件
                    sw.BaseStream.SetLength(PartPosition);
                }

                // write to file
                sw.BaseStream.Seek(0, SeekOrigin.End);
                sw.BaseStream.Write(fileData, 0, fileLength);

                sw.Close();
                ret = "1";
                err = "0";
                msg = "";

                return SavePath;
            }
            catch (Exception e)
            {
                // Here fileInfo is a by-value parameter, so the lambda can capture it directly.
                VALRELIOLogManager.GetLogger(typeof(UploadHandler)).WriteExceptionLog(e, m => m("文件服务,文件上传 SavePartFileData exception:fileID={0}", fileInfo.FileID));
                ret = "-1";
                err = "0";

                if (e is UnauthorizedAccessException)
                {// 文件服务器上名称相同的文件无法被替换
                    msg = "无权写入服务端文件存储目录，请联系管理员";
                }
                else
                {
                    // 返回具体的错误信息
                    msg = e.Message;
                }
            }
            finally
            {
                // Disposes the writer, and the FileStream with it, if an exception skipped the
                // Close above.
                if (sw != null) sw.Close();
            }
            return "";
        }

        /// <summary>
        /// Handles one follow-up chunk. It reloads the file record by FileID into fileInfo, which
        /// the caller then uses for the response, and overwrites the hash fields with the ones sent
        /// in this request. It then writes the chunk. When Finished is "1", the record is marked
        /// finished with that hash before the disk file is checked for existence. Outcomes: "1"/"0"
        /// for success, "0"/"2" for a missing file, "0"/"1" for an exception. A failed write keeps
        /// the "-1" set by SavePartFileData.
        /// </summary>
        public void ProcessUploadNextPart(HttpContext context, ref ServerFileInfo fileInfo, ref string ret, ref string err, ref string msg)
        {
            // Copy of the incoming reference for the log lambda. The catch therefore logs the
            // FileID of the object passed in, not the FileID of the record reloaded below.
            var fileInfoBackup = fileInfo;
            IGTPLog log = VALRELIOLogManager.GetLogger(typeof(UploadHandler));
            string fileID = HttpContext.Current.Request.Form["FileID"];
            string Finished = HttpContext.Current.Request.Form["Finished"];

            // 对于已存在的文件（客户端进行断点续传,前次已有数据），获取分块数据中的偏移位置
            long PartPosition = -1;
            string partPstn = context.Request.Form["PartPosition"];
            if (!String.IsNullOrEmpty(partPstn))
            {
                // TryParse sets PartPosition to 0 on bad input, so an unparsable value means
                // append without truncation.
                long.TryParse(partPstn, out PartPosition);
            }

            ServerFile sf = new ServerFile();
            try
            {
                // Convert.ToInt64 throws on a non-numeric FileID, which ends in the catch with err
                // "1".
                fileInfo = sf.GetSingleFileInfo(Convert.ToInt64(fileID));
                fileInfo.FileHash = context.Request.Form["FileHash"] ?? String.Empty;
                fileInfo.FileHashAlgo = context.Request.Form["FileHashAlgo"] ?? String.Empty;

                string saveToFileName = SavePartFileData(context, fileInfo, PartPosition, ref ret, ref err, ref msg);

                if (saveToFileName == "")
                {
                    log.WriteTraceLog(LogLevel.Warning, "文件服务，文件上传 ProcessUploadNextPart fileName is Empty");
                    return;
                }

                if (Finished == "1")
                {
                    sf.UpdateFileInfoFinished(fileInfo.FileID, fileInfo.FileHash, fileInfo.FileHashAlgo);
                    if (!File.Exists(saveToFileName))
                    {
                        fileInfo.FileID = -1;
                        ret = "0";
                        err = "2";
                        msg = "未能建立磁盘文件，可能无权写入存储目录，请联系管理员检查服务器设置！";
                        log.WriteTraceLog(LogLevel.Warning, m => m("文件服务，文件上传: ProcessUploadNextPart.fileName is not Exists,saveToFileName={0}", saveToFileName));
                        return;
                    }
                }

                ret = "1";
                err = "0";
                msg = "";
                return;
            }
            catch (Exception e)
            {
                VALRELIOLogManager.GetLogger(typeof(UploadHandler)).WriteExceptionLog(e, m => m("文件服务,文件上传 ProcessUploadNextPart exception:fileID={0}", fileInfoBackup.FileID));
                ret = "0";
                err = "1";
                msg = e.Message;
            }
        }

        /// <summary>
        /// Fills fileInfo from the first request's form fields, decrypts the encrypted ones and
        /// writes the first chunk through CreateNewFile. Every failure sets FileID to -1 and ret to
        /// "0": err "2" for a rejected path or a missing file, err "1" for an exception such as an
        /// unparsable number. ProcessRequest uses that "0" to skip the database insert. On success
        /// ret is left as it came in, and the upload time and new edit and view GUIDs are set.
        /// </summary>
        private void ProcessUploadFirstPart(HttpContext context, ref ServerFileInfo fileInfo, ref string ret, ref string err, ref string msg)
        {
            var fileInfoBackup = fileInfo;
            IGTPLog log = VALRELIOLogManager.GetLogger(typeof(UploadHandler));

            try
            {
                // For temporary uploads the client picks the directory and the name. Without a
                // name, one is built from the file ID; for example, FileID 57 gives
                // "tmp_57.valrelio6".
                fileInfo.IsUploadTemp = (context.Request.Form["IsUploadTemp"] ?? String.Empty) == "1";
                fileInfo.UploadTempSavePath = context.Request.Form["UploadTempSavePath"] ?? String.Empty;
                string serverFileName = context.Request.Form["UploadTempSaveName"];
                if (fileInfo.IsUploadTemp)
                {
                    fileInfo.ServerFileName = !String.IsNullOrEmpty(serverFileName) ? serverFileName : "tmp_" + fileInfo.FileID.ToString() + ".valrelio6";
                    // fileInfoBackup refers to the same object, so the log shows the name just
                    // assigned.
                    log.WriteTraceLog(LogLevel.Debug, m => m("文件服务，临时文件上传,UploadTempSaveName={0},UploadTempSavePath={1}",
                        fileInfoBackup.ServerFileName, fileInfoBackup.UploadTempSavePath));
                    // Both client-chosen parts must stay relative. Any "..", a rooted path, or a
                    // colon is rejected: at index 1 of the directory, or anywhere in the name.
                    // Path.Combine in ServerFileInfo would let a rooted name replace the directory
                    // entirely. Example: UploadTempSavePath "C:\x" fails the index-1 colon test.
                    if (fileInfo.UploadTempSavePath.Contains("..") || fileInfo.UploadTempSavePath.IndexOf(":") == 1
                        || Path.IsPathRooted(fileInfo.UploadTempSavePath)
                        || fileInfo.ServerFileName.Contains("..") || fileInfo.ServerFileName.Contains(":")
                        || Path.IsPathRooted(fileInfo.ServerFileName))
                    {
                        fileInfo.FileID = -1;
                        ret = "0";
                        err = "2";
                        msg = "非法请求";
                        log.WriteTraceLog(LogLevel.Fatal, m => m("文件服务，临时文件上传，非法请求：UploadTempSaveName={0},UploadTempSavePath={1}",
                        fileInfoBackup.ServerFileName, fileInfoBackup.UploadTempSavePath));
                        return;
                    }
                }

                // Finished counts as 1 only when the field is exactly "1", and the same rule
                // applies to Active below.
                fileInfo.UploadFinished = ((context.Request.Form["Finished"] != null && context.Request.Form["Finished"] == "1") ? 1 : 0);
                Random objRand = new Random();
                // A random subdirectory name from "0" to "126", used by FileSaveDirOnDisk as the
                // last directory level.
                fileInfo.RandomPath = objRand.Next(127).ToString();
                fileInfo.OrigenalFileName = context.Request.Form["OrigName"] ?? String.Empty;
                fileInfo.AppNamespace = context.Request.Form["AppNamespace"] ?? ConstDefine.VALRELIO_FS_DEFAULT_APP_NAMESPACE;
                // StorageDirID is chosen after AppNamespace is set, and both must be set before
                // CreateNewFile, because the disk path is derived from them.
                fileInfo.StorageDirID = FileManager.SelectStorageDirID(fileInfo.AppNamespace);
                // Numeric fields fall back to 0 or -1 when absent. Malformed numbers throw and end
                // in the catch.
                fileInfo.CreateTime = Convert.ToDouble(context.Request.Form["CreateTime"] ?? "0");
                fileInfo.ModifyTime = Convert.ToDouble(context.Request.Form["ModifiedTime"] ?? "0");
                fileInfo.FileSize = Convert.ToInt64(context.Request.Form["FileSize"] ?? "-1");
                fileInfo.OrigenalFileSize = Convert.ToInt64(context.Request.Form["OrigFileSize"] ?? "-1");
                fileInfo.FileExtendAttribute = context.Request.Form["FileExtendAttribute"] ?? String.Empty;
                fileInfo.FileHash = context.Request.Form["FileHash"] ?? String.Empty;
                fileInfo.FileSamplingHash = context.Request.Form["FileSamplingHash"] ?? String.Empty;
                fileInfo.FileHashAlgo = context.Request.Form["FileHashAlgo"] ?? String.Empty;
                fileInfo.FileDesc = context.Request.Form["FileDesc"] ?? String.Empty;
                fileInfo.FileEncryptAlgo = Int32.Parse(context.Request.Form["FileEncrypt"] ?? "0");
                fileInfo.ServerFileNameID = context.Request.Form["ServerFileNameID"] ?? String.Empty;
                fileInfo.FileEncryptParam = context.Request.Form["FileEncryptParam"] ?? String.Empty;
                fileInfo.EncryptCustomAlgo = context.Request.Form["EncryptCustomAlgo"] ?? String.Empty;
                fileInfo.EncryptCustomAlgoParam = context.Request.Form["EncryptCustomAlgoParam"] ?? String.Empty;
                fileInfo.Active = context.Request.Form["Active"] != null && context.Request.Form["Active"] == "1" ? (short)1 : (short)0;
                fileInfo.UploadIp = context.Request.ServerVariables["REMOTE_ADDR"];
                // decrypt post data
                fileInfo.FormDataEncryptAlgorithm = context.Request.Form["FormDataEncryptAlgorithm"] ?? String.Empty;
                fileInfo.FormDataEncryptKey = context.Request.Form["FormDataEncryptKey"] ?? String.Empty;
                fileInfo.ClientRSAPublicKey = context.Request.Form["ClientRSAPublicKey"] ?? String.Empty;
                // Runs after all form fields are copied, because it replaces the encrypted values
                // in place. It also empties FormDataEncryptAlgorithm, FormDataEncryptKey and
                // ClientRSAPublicKey.
                fileInfo.TryDecryptClientPostData();

                // CreateNewFile sets ret "-1" on failure, and the block below replaces that with
                // "0".
                string saveToFileName = CreateNewFile(context, ref fileInfo, ref ret, ref err, ref msg);

                if (saveToFileName == "")
                {
                    fileInfo.FileID = -1;
                    ret = "0";
                    err = "2";
                    msg = "未能在服务器建立磁盘文件，请联系管理员检查服务器设置！";
                    log.WriteTraceLog(LogLevel.Warning, "文件服务，文件上传 ProcessUploadFirstPart fileName is Empty");
                    return;
                }

                // The disk file is checked only when the client marks this single request as
                // carrying the whole file.
                if (fileInfo.UploadFinished == 1)
                {
                    if (!File.Exists(saveToFileName))
                    {
                        fileInfo.FileID = -1;
                        ret = "0";
                        err = "2";
                        msg = "未能在服务器建立磁盘文件，可能无权写入存储目录，请联系管理员检查服务器设置！";
                        log.WriteTraceLog(LogLevel.Warning, m => m("文件服务，文件上传: ProcessUploadFirstPart.fileName is not Exists,saveToFileName={0}", saveToFileName));
                        return;
                    }
                }
                fileInfo.UploadTime = DateTime.Now;
                // Each GUID is 32 hex digits without dashes, and both replace any values the
                // client sent.
                fileInfo.EditGUID = Guid.NewGuid().ToString().Replace("-", "");
                fileInfo.ViewGUID = Guid.NewGuid().ToString().Replace("-", "");
                return;
            }
            catch (Exception e)
            {
                fileInfo.FileID = -1;
                ret = "0";
                err = "1";
                msg = e.Message;
                log.WriteExceptionLog(e, m => m("文件服务,文件上传 ProcessUploadFirstPart exception:fileID={0}", fileInfoBackup.FileID));
                return;
            }
        }

        /// <summary>
        /// Entry point for both upload flows. Any act other than the two handled gets only the XML
        /// declaration. An exception escaping the branches replaces the body with a root element
        /// carrying Ret "0", Err "1" and the encoded message.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            // Each response belongs to one request and one chunk, so caching is turned off.
            context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            context.Response.Cache.SetNoStore();

            IGTPLog log = VALRELIOLogManager.GetLogger(typeof(UploadHandler));
            try
            {
                string ret = "";
                string err = "";
                string msg = "";
                string act = "";

                context.Response.Clear();
                context.Response.ContentType = "application/octet-stream";
                StringBuilder sb = new StringBuilder();
                sb.Append(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                ServerFileInfo fileInfo = new ServerFileInfo();
                ServerFile objServerFile = new ServerFile();
                act = context.Request["act"];
                if (act == ConstDefine.Act_UploadFile)
                {// 初始化上传，分块传输，该请求为第一个请求

                    // The first request must name a form-data encryption algorithm, and without
                    // one it fails through the outer catch.
                    string reqEncAlgorithm = context.Request["FormDataEncryptAlgorithm"];
                    if (string.IsNullOrEmpty(reqEncAlgorithm))
                    {
                        throw new Exception("invalid request: form data must be encrypted");
                    }

                    string appns = context.Request["AppNamespace"] ?? ConstDefine.VALRELIO_FS_DEFAULT_APP_NAMESPACE;
                    long freespace = FileManager.GetDiskFreeSpaceByAppNamespace(appns);
                    // A negative free-space value means the storage directory was not found.
                    // Either way the check only logs, and the upload continues. Example: FileSize
                    // 1000000 with 9000000 bytes free gives 1000000 + 8388608 = 9388608 > 9000000,
                    // so a warning is logged.
                    if (freespace >= 0)
                    {
                        long reqFileSize = System.Convert.ToInt64(context.Request["FileSize"] ?? "-1");
                        if (reqFileSize + 8388608L > freespace)
                        {// 可用存储空间不足
                            log.WriteTraceLog(LogLevel.Warning, "文件服务，文件上传:not enouth free disk space");
                        }
                    }
                    else
                    {
                        log.WriteTraceLog(LogLevel.Warning, "文件服务，文件上传 can not locate data files storage directory");
                    }

                    // Reserves a new FileID in fileInfo before anything else. If that fails, the
                    // error response is written here and the request ends.
                    if (!ServerFile.GetNextFileIDAndName(ref fileInfo))
                    {
                        fileInfo.FileID = -1;
                        ret = "0";
                        err = "1";
                        msg = "无法生成新的文件ID";
                        // Msg here is a fixed text and is sent without HtmlEncode, while the data
                        // element mirrors the normal response.
                        sb.Append("<root Ret=\"" + ret + "\" Err=\"" + err + "\" Msg=\"" + msg + "\">  ");
                        sb.Append("<data FileID=\"" + fileInfo.FileID + "\"  FileSize=\"" + fileInfo.FileSize + "\" OrigName=\"" + System.Web.HttpUtility.HtmlEncode(fileInfo.OrigenalFileName) + "\" CreateTime=\"" +
                        fileInfo.CreateTime + "\" ModifiedTime=\"" + fileInfo.ModifyTime + "\" FileEncrypt=\"" + fileInfo.FileEncryptAlgo + "\" FileDesc=\"" +
                        System.Web.HttpUtility.HtmlEncode(fileInfo.FileDesc) + "\"  FileVerStr=\"" + fileInfo.FileVerStr + "\"/>");
                        sb.Append("</root>");
                        context.Response.Write(sb.ToString());
                        return;
                    }

                    ProcessUploadFirstPart(context, ref fileInfo, ref ret, ref err, ref msg);
                    // ret is "0" after any first-part failure. On success it is still empty, so
                    // the record is inserted, and ret becomes "1" when InsertUploadFileInfo
                    // returns 0.
                    if(ret!= "0")
                    {
                        int successed = objServerFile.InsertUploadFileInfo(fileInfo);
                        if (successed == 0)
                        {
                            ret = "1";
                            err = "0";
                            msg = "";
                        }
                    }
                    // Must run after the insert, because it replaces fields such as
                    // OrigenalFileName and FileDesc with ciphertext. It also sets
                    // FormDataEncryptKey to the new key the client needs to read them.
                    fileInfo.TryEncryptServerResponseData();
                    // Free-text values are HtmlEncoded so that quotes or markup in them keep the
                    // attribute well formed.
                    sb.Append("<root Ret=\"" + ret + "\" Err=\"" + err + "\" Msg=\"" + System.Web.HttpUtility.HtmlEncode(msg) + "\">  ");
                    sb.Append("<data FileID=\"" + fileInfo.FileID + "\" EditGuid=\"" + fileInfo.EditGUID + "\" ViewGuid=\"" + fileInfo.ViewGUID +
                       "\"  FileSize=\"" + fileInfo.FileSize + "\" OrigName=\"" + System.Web.HttpUtility.HtmlEncode(fileInfo.OrigenalFileName) + "\" CreateTime=\"" +
                       fileInfo.CreateTime + "\" ModifiedTime=\"" + fileInfo.ModifyTime + "\" FileEncrypt=\"" + fileInfo.FileEncryptAlgo
                       + "\" FormDataEncryptAlgorithm=\"" + fileInfo.FormDataEncryptAlgorithm + "\" FormDataEncryptKey=\"" + fileInfo.FormDataEncryptKey
                       + "\" FileDesc=\"" +
                       System.Web.HttpUtility.HtmlEncode(fileInfo.FileDesc) + "\"/>");
                    sb.Append("</root>");
                }
                else if (act == ConstDefine.Act_UploadNextPart)
                {// 每传输单个文件分块，该请求达到服务器
                    // fileInfo starts empty and is replaced inside ProcessUploadNextPart with the
                    // record loaded from the database.
                    ProcessUploadNextPart(context, ref fileInfo, ref ret, ref err, ref msg);
                    fileInfo.TryEncryptServerResponseData();
                    sb.Append("<root Ret=\"" + ret + "\" Err=\"" + err + "\" Msg=\"" + System.Web.HttpUtility.HtmlEncode(msg) + "\">  ");
                    sb.Append("<data FileID=\"" + fileInfo.FileID + "\" EditGuid=\"" + fileInfo.EditGUID + "\" ViewGuid=\"" + fileInfo.ViewGUID + "\" FormDataEncryptAlgorithm=\"" + fileInfo.FormDataEncryptAlgorithm + "\" FormDataEncryptKey=\"" + fileInfo.FormDataEncryptKey + 
                        "\"  FileSize=\"" + fileInfo.FileSize + "\" OrigName=\"" + System.Web.HttpUtility.HtmlEncode(fileInfo.OrigenalFileName) + "\" CreateTime=\"" +
                        fileInfo.CreateTime + "\" ModifiedTime=\"" + fileInfo.ModifyTime + "\" FileEncrypt=\"" + fileInfo.FileEncryptAlgo +
                        "\" FileDesc=\"" +
                        System.Web.HttpUtility.HtmlEncode(fileInfo.FileDesc) + "\"/>");
                    sb.Append("</root>");
                }

                context.Response.Write(sb.ToString());
            }
            catch (Exception e)
            {
                log.WriteExceptionLog(e, "文件服务,文件上传 UploadHandler exception");
                context.Response.Clear();
                // Server.HtmlEncode keeps the exception text from breaking the Msg attribute.
                string errResponse = string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><root Ret=\"0\" Err=\"1\" Msg=\"{0}\" />", context.Server.HtmlEncode("UploadHandler Exception:" + e.Message));
                context.Response.Write(errResponse);
                return;
            }
        }
    }
}
