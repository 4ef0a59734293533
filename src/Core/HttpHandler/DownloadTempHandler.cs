/*
 * Serves files from the temporary upload area over HTTP and streams decrypted stored files.
 * ProcessRequest first rejects path parameters that contain "..", or that place a colon where the
 * checks forbid one. It then resolves the disk path through FileManager and returns 404 when the
 * file is missing. After that, the "act" parameter either issues a random string (act 14), issues
 * a key (act 15), or serves the download. A download is sent only when a "key" matches through
 * Permission.ValidateDownloadTempKey. The static TryDownloadDecFile decrypts a file stored under
 * algorithm 6001 chunk by chunk into the response, and it reports any failure as a returned
 * message instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using VALRELIO.Runtime.Common.Logging;
using VALRELIO.Services.AccessGate.Api;

namespace VALRELIO.Services.FileService.Core.HttpHandler
{
    /// <summary>
    /// VALRELIO 文件服务，临时文件下载 HttpHandler实现
    /// &lt;remarks&gt;文件必须先用 File Server的文件上传HttpHandler（OnlyResponse=1）上传文件，否则无法在本Handler中下载相应的临时文件
    /// &lt;/remarks&gt;
    /// </summary>
    public class DownloadTempHandler : IHttpHandler,IRequiresSessionState
    {

        /// <summary>
        /// Returning true lets ASP.NET reuse one instance across requests; ProcessRequest keeps all
        /// request data in locals, which allows this.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }
        public void ProcessRequest(HttpContext context)
        {
            //不缓存
            context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            // Disables client and proxy caching, since every response depends on a per-request
            // key.
            context.Response.Cache.SetNoStore();

            IGTPLog log = VALRELIOLogManager.GetLogger(typeof(DownloadTempHandler));

            // 待下载的文件名和路径
            string fileNameAtServer = context.Request["FileNameAtServer"] ?? string.Empty;
            // Missing parameters become empty strings, so the later Contains and IsNullOrEmpty
            // checks never meet null.
            string pathAtServer = context.Request["PathAtServer"] ?? string.Empty;

            log.WriteTraceLog(LogLevel.Debug, (m => m("文件服务，临时文件下载,FileNameAtServer={0},PathAtServer={1}", fileNameAtServer, pathAtServer)));

            //非法路径字符
            if (fileNameAtServer.Contains("..") || fileNameAtServer.Contains(":")
                || pathAtServer.Contains("..") || pathAtServer.IndexOf(":") == 1)
            {
                // Reached for ".." in either value, for any ":" in the file name, or for a ":" at
                // index 1 of the path, the drive-letter position as in "C:".
                context.Response.Clear();
                context.Response.StatusCode = 404;
                context.Response.Write("invalid request");

                log.WriteTraceLog(LogLevel.Error, m => m("文件服务，临时文件下载，非法请求：FileNameAtServer={0},PathAtServer={1}", fileNameAtServer, pathAtServer));
                return;
            }

            //文件不存在
            string fileFullPathNameOnDisk = FileManager.GetTempFileFullPathNameOnDisk(pathAtServer, fileNameAtServer);
            // The existence check comes before the act dispatch, so even the string and key
            // requests need a real temporary file.
            if (!File.Exists(fileFullPathNameOnDisk))
            {
                context.Response.Clear();
                context.Response.StatusCode = 404;
                context.Response.Write("file not exists");

                log.WriteTraceLog(LogLevel.Warning, m => m("文件服务，临时文件下载  file not exists,fileName={0}", fileFullPathNameOnDisk));
                return;
            }

            try
            {
                //下载文件的权限验证随机字符串，防止恶意下载
                string act = context.Request["act"] ?? string.Empty;
                // The random-string and key modes return plain text and stop. Any other act value,
                // including none, falls through to the download path below.
                if (act == ConstDefine.Act_DownloadTemp_GetRndStr)
                {
                    var algoStr = context.Request["algo"];
                    var rndStr = Permission.CreateDownloadTempRandomString( fileFullPathNameOnDisk, algoStr );
                    context.Response.Clear();
                    context.Response.ContentType = "text/plain";
                    context.Response.Write(rndStr);

                    log.WriteTraceLog(LogLevel.Warning, m => m("文件服务，临时文件下载  file info not valid, fileName={0},filePath={1}", fileNameAtServer, pathAtServer));
                    return;
                }
                else if (act == ConstDefine.Act_DownloadTemp_GetKey)
                {
                    // The key comes from the configured download permission algorithm and the
                    // fixed argument 2. The client sends it back as "key" when downloading.
                    string key = Permission.CreateDownloadTempKey(fileFullPathNameOnDisk, Configuration.FileServerDownloadPermissionKeyAlgo, 2);
                    context.Response.Clear();
                    context.Response.ContentType = "text/plain";
                    context.Response.Write(key);
                    log.WriteTraceLog(LogLevel.Warning, m => m("文件服务，临时文件下载  not authorized,fileName={0}", fileNameAtServer));
                    return;
                }
                //文件
                var errMsg = "file not found";
                // A request sent without a key gets an empty string, which goes to
                // ValidateDownloadTempKey as is.
                string key1 = context.Request["key"] ?? string.Empty;
                // Checks run in order, and the last failing one sets errMsg; all of them end in
                // the 404 written after this block.
                if (string.IsNullOrEmpty(fileNameAtServer) || string.IsNullOrEmpty(pathAtServer))
                {
                    errMsg = "file info not valid";

                }
                else if (!Permission.ValidateDownloadTempKey(fileFullPathNameOnDisk, key1))
                {
                    errMsg = "not authorized";

                }
                else
                {
                    string fileName = fileNameAtServer;
                    // 获取文件后缀
                    string originalExtension = Path.GetExtension(fileName) ?? string.Empty;
                    // 生成HTTP响应
                    string mimeType = "application/octet-stream";
                    // m chooses how the Content-Type is set. "1" takes the "mime" parameter, and
                    // "2" (the default when m is empty) maps the extension. "3" forces a download.
                    // Any other value keeps application/octet-stream.
                    string mimeTypeMethod = context.Request["m"];
                    if (string.IsNullOrEmpty(mimeTypeMethod))
                    {
                        mimeTypeMethod = "2"; // MIME直映射方式
                    }
                    if (mimeTypeMethod == "1")
                    {
                        // MIME直输入方式：
                        if (context.Request["mime"] != null && context.Request["mime"] != "")
                        {
                            mimeType = context.Request["mime"];
                        }

                    }
                    else if (mimeTypeMethod == "2")
                    {

                        // MIME映射方式：
                        mimeType = FileManager.MimeMaps[originalExtension.ToLower()];
                        // When the map yields nothing, a few office and PDF types are built in.
                        // For example "report.PDF" is looked up as ".pdf", and if that lookup
                        // yields nothing, the type becomes application/pdf. Unknown extensions are
                        // left with whatever the map returned.
                        if (string.IsNullOrEmpty(mimeType))
                        {
                            // 取出内置的MIME种类。
                            if (originalExtension.ToUpper() == ".DOC" || originalExtension.ToUpper() == ".DOT" || originalExtension.ToUpper() == ".DOCX")
                            {
                                mimeType = "application/msword";
                            }
                            else if (originalExtension.ToUpper() == ".XLS" || originalExtension.ToUpper() == ".XLSX")
                            {
                                mimeType = "application/msexcel";
                            }
                            else if (originalExtension.ToUpper() == ".PPT" || originalExtension.ToUpper() == ".PPTX")
                            {
                                mimeType = "application/mspowerpoint";
                            }
                            else if (originalExtension.ToUpper() == ".RTF")
                            {
                                mimeType = "application/rtf";
                            }
                            else if (originalExtension.ToUpper() == ".PDF")
                            {
                                mimeType = "application/pdf";
                            }
                        }

                    }
                    else if (mimeTypeMethod == "3")
                    {
                        // 强制下载：
                        mimeType = "application/x-download";
                    }

                    // 检查是否需要截短下载文件名。
                    if (context.Request["sfn"] != null && context.Request["sfn"] == "1")
                    {
                        // The limit is fixed at 32 characters, so the following minimum-of-8 check
                        // never changes it.
                        int maxLen = 32;
                        if (maxLen < 8)
                        {
                            maxLen = 8;
                        }
                        if (fileName.Length > maxLen)
                        {
                            fileName = makeShortFileName(maxLen, fileName);
                        }
                    }

                    // All buffered output and headers are cleared so that only the file and its
                    // headers are sent.
                    context.Response.Clear();
                    context.Response.ClearContent();
                    context.Response.ClearHeaders();

                    context.Response.ContentEncoding = Encoding.UTF8;
                    context.Response.ContentType = mimeType;
                    // The name is quoted as given, after any shortening.
                    context.Response.AppendHeader("Content-Disposition", "attachment;filename=\"" + fileName + "\"");
                    context.Response.WriteFile(fileFullPathNameOnDisk);

                    return;
                }
                // Reached only when one of the validation checks failed.
                context.Response.StatusCode = 404;
                context.Response.Write(errMsg);
            }
            catch (Exception ex)
            {
                log.WriteExceptionLog(ex, "文件服务,临时文件下载 DownloadTempHandler exception");
                context.Response.Clear();
                context.Response.StatusCode = 404;
                // Any exception in the dispatch or the download ends as a 404 whose body carries
                // the exception message.
                context.Response.Write("DownloadTempHandler Exception:" + ex.Message);
            }
        }

        /// <summary>
        /// Keeps the head of the name, then "...", the last three characters before the extension,
        /// and the extension, so the result is exactly fileNameMaxLen long. For example, a
        /// 40-character name ending in ".pdf" with a limit of 32 gives 22 leading characters,
        /// "...", 3 characters, and ".pdf". The extension must be at most fileNameMaxLen minus 6
        /// characters, or the first Substring length goes negative.
        /// </summary>
        private static string makeShortFileName(int fileNameMaxLen, string AOrigName)
        {
            string ext = Path.GetExtension(AOrigName);
            return AOrigName.Substring(0, fileNameMaxLen - ext.Length - 6)
                   + "..." + AOrigName.Substring(AOrigName.Length - ext.Length - 3, 3)
                   + ext;
        }


        /// <summary>
        /// 尝试下载配置了加密下载的文件。
        /// </summary>
        /// <param name="context"></param>
        /// <param name="fileInfo"></param>
        /// <returns></returns>
        public static string TryDownloadDecFile(HttpContext context, ServerFileInfo fileInfo)
        {
            // Returns an empty string once the whole file or all data read before the client
            // disconnected has been written, and the exception message otherwise. The caller
            // checks the result instead of catching exceptions.
            IGTPLog log = VALRELIOLogManager.GetLogger(typeof(DownloadTempHandler));
            try
            {
                string filePath = fileInfo.FileSavePathNameOnDisk;
                // 设置加密解密相关信息
                var isEncFile = fileInfo.FileEncryptAlgo == ConstDefine.ALGORITHM_RANDOM_NUMBER;
                // A non-numeric FileEncryptParam makes int.Parse throw, and the catch below turns
                // that into the returned message.
                var encKey = !string.IsNullOrEmpty(fileInfo.FileEncryptParam) ? int.Parse(fileInfo.FileEncryptParam) : -1;
                // Only algorithm 6001 with a positive key is accepted; anything else ends here,
                // before the response is touched.
                if (!isEncFile || encKey <= 0)
                {
                    throw new Exception("invalid key, algorithm may not vaild");
                }

                context.Response.Clear();
                context.Response.ClearContent();
                context.Response.ClearHeaders();

                context.Response.Expires = 0;

                string fileName = fileInfo.OrigenalFileName;
                string originalExtension = Path.GetExtension(fileName);

                string mimeType = "application/octet-stream";
                string mimeTypeMethod = context.Request["m"];
                // Unlike ProcessRequest, the mapping here uses only the built-in types, with no
                // FileManager.MimeMaps lookup and no PowerPoint types.
                if (mimeTypeMethod != null && mimeTypeMethod == "1") //MIME直输入方式： 
                {
                    if (context.Request["mime"] != null && context.Request["mime"] != "")
                    {
                        mimeType = context.Request["mime"];
                    }
                }
                else if (mimeTypeMethod == null || mimeTypeMethod == "" || mimeTypeMethod == "2") //MIME映射方式：
                {
                    if (originalExtension.ToUpper() == ".DOC" || originalExtension.ToUpper() == ".DOT" || originalExtension.ToUpper() == ".DOCX")
                    {
                        mimeType = "application/msword";
                    }
                    else if (originalExtension.ToUpper() == ".XLS" || originalExtension.ToUpper() == ".XLSX")
                    {
                        mimeType = "application/msexcel";
                    }
                    else if (originalExtension.ToUpper() == ".RTF")
                    {
                        mimeType = "application/rtf";
                    }
                    else if (originalExtension.ToUpper() == ".PDF")
                    {
                        mimeType = "application/pdf";
                    }
                }
                else if (mimeTypeMethod != null && mimeTypeMethod == "3") //强制下载：  
                {
                    mimeType = "application/x-download";
                }
                context.Response.ContentEncoding = Encoding.UTF8;
                context.Response.ContentType = mimeType;
                // The length comes from the stored file record, not from the file on disk.
                context.Response.AppendHeader("Content-Length", fileInfo.FileSize.ToString());

                if (context.Request["sfn"] != null && context.Request["sfn"] == "1")  //需要截短下载文件名
                {
                    int maxLen = 32;
                    if (maxLen < 8)
                    {
                        maxLen = 8;
                    }
                    if (fileName.Length > maxLen)
                    {
                        fileName = makeShortFileName(maxLen, fileName);
                    }
                }
                context.Response.AppendHeader("Content-Disposition", "attachment;filename=\"" + fileName + "\"");

                // Each pass reads up to this many bytes, decrypts them in place, and writes them
                // out.
                byte[] buffer = new byte[262108];
                //取得文件图象
                using (FileStream iStream = File.OpenRead(filePath))
                {
                    long dataToRead = iStream.Length;
                    // 实时加密解密的密文偏移量
                    long offset = 0;
                    // One encryptor is built for the whole stream from the stored key and the file
                    // length, starting at offset 0. Chunks are then passed to it strictly in file
                    // order.
                    BufferEncryptor encryptor = new BufferEncryptor(BufferEncryptor.GetRealKey(encKey, iStream.Length), offset);
                    // The loop stops early when the client disconnects, and the data not yet sent
                    // is simply dropped.
                    while (dataToRead > 0 && context.Response.IsClientConnected)
                    {
                        // A short busy-wait before each chunk paces the reads.
                        Thread.SpinWait(200);
                        // READ
                        int bytesRead = iStream.Read(buffer, 0, buffer.Length);
                        if (bytesRead > 0)
                        {
                            if (isEncFile)
                            {
                                // DECRYPT
                                encryptor.DecryptBuffer(ref buffer, bytesRead);
                            }
                            // write
                            offset += bytesRead;

                            context.Response.OutputStream.Write(buffer, 0, bytesRead);

                            // Flushing each chunk sends it right away instead of buffering the
                            // whole file in the response.
                            context.Response.Flush();
                            dataToRead -= bytesRead;
                        }
                    }
                }
                return "";
            }
            catch (Exception ex)
            {
                log.WriteExceptionLog(ex, "文件服务,临时文件下载 DownloadTempHandler.TryDownloadDecFile  exception");
                return ex.Message;
            }
        }
    }
}
