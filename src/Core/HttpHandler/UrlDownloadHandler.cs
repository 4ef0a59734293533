/*
 * Serves stored files over HTTP and answers helper requests chosen by the act parameter. Three
 * helper actions write text and stop: a random string for a client-named algorithm, a full
 * download URL built through the file-service client, and a download key using the configured
 * algorithm. Any other request loads the record for FileID and runs checks in order; the first
 * failure is written as text with status 404. When all pass, TryDownloadDecFile streams the file,
 * decrypting chunk by chunk when needed, and may delete it afterwards.
 */
using System;
using System.Text;
using System.Web;
using System.IO;
using System.Threading;
using VALRELIO.Services.FileService.Core.DAL;
using VALRELIO.Services.FileService.Core.Client;
using VALRELIO.Runtime.Common.Logging;

namespace VALRELIO.Services.FileService.Core.HttpHandler
{
    /// <summary>
    /// 根据参数中的key，从key中解析文件标识，下载指定文件
    /// </summary>
    public class UrlDownloadHandler : IHttpHandler, System.Web.SessionState.IRequiresSessionState
    {
        #region IHttpHandler接口实现

        /// <summary>
        /// 是否可复用
        /// </summary>
        public bool IsReusable
        {
            // The handler keeps no fields and all request state is local, so one instance can
            // serve many requests.
            get { return true; }
        }

        /// <summary>
        /// 返回指示指定用户是否具有下载指定文件的权限
        /// <para>当前未实现权限控制，只要用户标识不为负数即返回具有下载权限</para>
        /// </summary>
        /// <param name="userID"></param>
        /// <param name="fileID"></param>
        /// <returns></returns>
        private bool userCanDownloadFile(int userID, string fileID)
        {
            // Only the sign of userID is checked and fileID is ignored, so every userID of 0 or
            // more passes.
            return (userID >= 0);
        }

        /// <summary>
        /// HTTP 处理程序的主要方法
        /// </summary>
        /// <param name="context"></param>
        public void ProcessRequest(HttpContext context)
        {
            IGTPLog logger = VALRELIOLogManager.GetLogger(typeof(UrlDownloadHandler));
            // No-cache plus no-store tell browsers and proxies not to keep the returned keys, URLs
            // or file contents.
            context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            context.Response.Cache.SetNoStore();

            try
            {
                String downloaderr = "";
                // Every validation failure and every error text from TryDownloadDecFile is
                // answered with this 404.
                Int32 errcode = 404;

                long fileID = -1;
                // A missing FileID parses "-1" and gives -1. A non-numeric value makes TryParse
                // fail and set fileID to 0, so either way no exception is thrown here.
                long.TryParse(context.Request["FileID"] ?? "-1", out fileID); // 对文件标识进行编号格式安全检查，如果外面的人传入一个非法数字过来，此处如果不检查，会引起异常（原来是被一个外层异常处理包掉了，看着返回是一个异常错误提示页面）

                // act is compared case-sensitively with the ConstDefine values; an empty or
                // unknown act falls through to the download path.
                String act = context.Request["act"] ?? string.Empty;

                if (act == ConstDefine.Act_UrlDownload_GetRndStr) // 按算法名称生成客户端生成下载地址的key
                {
                    #region 根据前端传来的加密算法，生成下载key
                    string algo = context.Request["algo"];
                    string rndStr = Permission.CreateUrlDownloadRandomString(fileID, algo);

                    context.Response.Clear();
                    context.Response.ContentType = "text/plain";
                    context.Response.Write(rndStr);

                    return;
                    #endregion
                }

                if (act == ConstDefine.Act_UrlDownload_GetUrl)
                {
                    /*
                     * 通过文件标识获取文件url下载绝对路径，之前是通过比传递的文件标识src更多的信息来完成文件url下载的，
                     * 但引起2次查库，增加页面烦琐度，现开发此方法，完成对直接通过文件标识下载文件的支持
                     */

                    #region 通过文件标识直接生成url文件下载绝对路径
                    String viewGUID = context.Request["viewGUID"] ?? string.Empty;

                    // The cast throws InvalidCastException when the factory returns a client
                    // without IAdvanceFileServiceClient, which ends in the 500 branch. Unlike the
                    // other helpers, this branch neither clears the response nor sets ContentType.
                    IAdvanceFileServiceClient client = (IAdvanceFileServiceClient)FileServiceClientFactory.CreateClient();
                    DownloadFileParameterInfo dfpi = new DownloadFileParameterInfo
                    {
                        Id = fileID,
                        ViewGuid = viewGUID
                    };
                    string rtUrl = client.GetDownloadUrl(dfpi);

                    context.Response.Write(rtUrl);

                    return;
                    #endregion
                }

                if (act == ConstDefine.Act_UrlDownload_GetKey) // 按文件标识生成下载地址的key
                {
                    // Uses the algorithm from configuration, not one from the request, with the
                    // same third argument 2 as the local client.
                    string downloadKey = Permission.CreateUrlDownloadKey(fileID, Configuration.FileServerDownloadPermissionKeyAlgo, 2); // 采用配置中指定的下载密钥算法

                    context.Response.Clear();
                    context.Response.ContentType = "text/plain";
                    context.Response.Write(downloadKey);

                    return;
                }



                // 根据key解析出文件ID并根据文件ID判断是否有下载附件的权限
                Boolean bDeleteAfterHandle = (context.Request["del"] ?? string.Empty) == "1";
                // A missing viewGUID becomes an empty string, which fails the later match against
                // any record with a non-empty ViewGUID.
                String fileViewGUID = context.Request["viewGUID"] ?? string.Empty;
                String fileEditGUID = context.Request["editGUID"] ?? string.Empty;
                string key = context.Request["key"] ?? string.Empty;
                // The record is loaded before the key is checked, so an invalid FileID is reported
                // as file id not valid even when the key is also wrong.
                ServerFileInfo fileInfo = FileManager.GetFileInformation(fileID, false);

                // 根据key解释出文件ID, 并查库判断是否有权限
                if (fileInfo == null)
                {
                    downloaderr = "file id not valid";
                    logger.WriteTraceLog(Runtime.Common.Logging.LogLevel.Warning, m => m("文件服务，文件Url下载  file id not valid  fileID={0}", fileID));
                }
                else if (Permission.ValidateUrlDownloadKey(fileID, key) == false) // 判断随机密钥是否匹配
                {
                    downloaderr = "not authorized";
                    logger.WriteTraceLog(Runtime.Common.Logging.LogLevel.Warning, m => m("文件服务，文件Url下载  not authorized  key={0}", key));
                }
                else if (fileInfo.ViewGUID != fileViewGUID)// 判断View GUID是否匹配
                {
                    downloaderr = "view guid not valid";
                    logger.WriteTraceLog(Runtime.Common.Logging.LogLevel.Warning, m => m("文件服务，文件Url下载  view guid not valid  viewGUID={0}", fileViewGUID));
                }
                else if (bDeleteAfterHandle && fileInfo.EditGUID != fileEditGUID)    //判断Edit GUID是否匹配
                {
                    // The edit GUID is checked only when del=1 requests deletion after download; a
                    // missing editGUID is an empty string.
                    downloaderr = "edit guid not valid";
                    logger.WriteTraceLog(Runtime.Common.Logging.LogLevel.Warning, m => m("文件服务，文件Url下载  edit guid not valid  editGUID={0}", fileEditGUID));
                }
                else if (!File.Exists(fileInfo.FileSavePathNameOnDisk))
                {
                    downloaderr = "file missing";
                    logger.WriteTraceLog(Runtime.Common.Logging.LogLevel.Warning, m => m("文件服务，文件Url下载, 文件已不存在  fileID={0}", fileID));
                }
                else
                {
                    // An empty string means the file has been written; anything else is error text
                    // answered below with 404.
                    String rt = TryDownloadDecFile(context, fileInfo, bDeleteAfterHandle);
                    if (rt == "")
                        return;

                    downloaderr = rt;
                }

                // The status is set, and Clear discards any buffered body before the error text is
                // written.
                context.Response.StatusCode = errcode;
                context.Response.Clear();
                context.Response.Write(downloaderr);
            }
            catch (Exception ex)
            {
                // Exceptions anywhere in this handler, including those of the helper actions,
                // answer with status 500 and the exception message.
                logger.WriteExceptionLog(ex, "文件服务,文件Url下载 UrlDownloadHandler exception");

                context.Response.Clear();
                context.Response.StatusCode = 500;
                context.Response.Write("UrlDownloadHandler Exception:" + ex.Message);
            }
        }
        #endregion


        #region 辅助方法

        /// <summary>
        /// Keeps the start of the name, three dots, the last three characters before the extension,
        /// and the extension, for a total of fileNameMaxLen. For example, a limit of 32 and
        /// abcdefghijklmnopqrstuvwxyz0123456789.txt (40 characters, extension .txt) take the first
        /// 22 characters, then 789, giving abcdefghijklmnopqrstuv...789.txt. An extension longer
        /// than fileNameMaxLen - 6 makes the first length negative, and Substring throws.
        /// </summary>
        private static string makeShortFileName(int fileNameMaxLen, string AOrigName)
        {
            string extName = Path.GetExtension(AOrigName);

            //  fileNameMaxLen >= 8 (4 + 1 + 3)
            return AOrigName.Substring(0, fileNameMaxLen - extName.Length - 6) + "..." + AOrigName.Substring(AOrigName.Length - (extName.Length + 3), 3) + extName;
        }

        /// <summary>
        /// 访问指定路径的文件，如果文件存在，则将文件输出到响应流输出
        /// <para>返回空字符串表示操作成功，如果操作存在失败，返回错误信息</para>
        /// </summary>
        /// <param name="context">HttpContext上下文对象</param>
        /// <param name="fileInfo">文件信息对象</param>
        /// <param name="deleteAfterDownload">是否在下载后删除文件</param>
        /// <returns>如果存在错误返回错误信息，否则返回空字符串</returns>
        public static String TryDownloadDecFile(HttpContext context, ServerFileInfo fileInfo, Boolean deleteAfterDownload)
        {
            IGTPLog logger = VALRELIOLogManager.GetLogger(typeof(UrlDownloadHandler));
            try
            {
                String savepath = "";
                /***** Parameter Validation *****/
                // Check if authorized
                bool fileEncrypted = (fileInfo.FileEncryptAlgo == ConstDefine.ALGORITHM_RANDOM_NUMBER);

                // Only ALGORITHM_RANDOM_NUMBER counts as encrypted, and an encrypted file needs a
                // positive integer key in FileEncryptParam. An empty one gives -1, and non-numeric
                // text throws FormatException, which the catch turns into its message.
                int fileEncrypKey = String.IsNullOrEmpty(fileInfo.FileEncryptParam) ? -1 : int.Parse(fileInfo.FileEncryptParam); // 是否已加密并经验了Key
                if (fileEncrypted && fileEncrypKey <= 0)
                {
                    logger.WriteTraceLog(Runtime.Common.Logging.LogLevel.Warning, m => m("文件服务，文件Url下载 UrlDownload: invalid key, algorithm may not vaild  fileEncrypted={0},fileEncrypKey={1}", fileEncrypted, fileEncrypKey));
                    throw new Exception("UrlDownload: invalid key, algorithm may not vaild");
                }

                savepath = fileInfo.FileSavePathNameOnDisk;

                string OrigName = fileInfo.OrigenalFileName;
                String extName = Path.GetExtension(OrigName);

                // The m parameter selects the MIME type. With 1 it takes the mime parameter; 2,
                // the default when m is missing, maps the extension with a word-processor,
                // spreadsheet, presentation, RTF and PDF fallback. 3 forces
                // application/x-download, and any other value keeps application/octet-stream.
                String mode = context.Request["m"];
                if (string.IsNullOrEmpty(mode))
                    mode = "2";

                string returnMime = "application/octet-stream";
                if (mode == "1")  // 文件下载-MIME从请求参数获得
                {
                    if (context.Request["mime"] != null && context.Request["mime"] != "")
                        returnMime = context.Request["mime"];
                }
                else if (mode == "2")
                {
                    // The lowercase extension is looked up first; the fixed list below is only
                    // consulted when that lookup yields null or empty.
                    returnMime = FileManager.MimeMaps[extName.ToLower()];
                    if (String.IsNullOrEmpty(returnMime))
                    {
                        if (extName.ToUpper() == ".DOC" || extName.ToUpper() == ".DOT" || extName.ToUpper() == ".DOCX")           // .doc | .dot
                            returnMime = "application/msword";
                        else if (extName.ToUpper() == ".XLS" || extName.ToUpper() == ".XLSX")                            // .xls | .xlsx
                            returnMime = "application/msexcel";
                        else if (extName.ToUpper() == ".PPT" || extName.ToUpper() == ".PPTX")                            // .ppt | .pptx
                            returnMime = "application/mspowerpoint";
                        else if (extName.ToUpper() == ".RTF")
                            returnMime = "application/rtf";
                        else if (extName.ToUpper() == ".PDF")
                            returnMime = "application/pdf";
                    }
                }
                else if (mode == "3")
                    returnMime = "application/x-download";

                if (context.Request["sfn"] != null && context.Request["sfn"] == "1")
                {
                    // The guard keeps at least 8, the minimum makeShortFileName's layout needs.
                    // With sfn=1, names over 32 characters are shortened to exactly 32.
                    int fmlen = 32;
                    if (fmlen < 8) fmlen = 8;

                    if (OrigName.Length > fmlen)
                        OrigName = makeShortFileName(fmlen, OrigName);
                }

                //write the file to the Response.OutputStream
                context.Response.Clear();
                // All earlier output and headers are dropped, so the response carries only this
                // file's headers and bytes.
                context.Response.ClearContent();
                context.Response.ClearHeaders();

                //we used these sentences to solve the problem of GB2312
                context.Response.ContentEncoding = Encoding.UTF8;
                context.Response.ContentType = returnMime;
                // Content-Length comes from the stored FileSize. Decryption writes exactly as many
                // bytes as it reads, so the body length equals the on-disk file length.
                context.Response.AppendHeader("Content-Length", fileInfo.FileSize.ToString());
                // The original name is URL-encoded as UTF-8 so non-ASCII characters survive the
                // header; HttpUtility.UrlEncode also turns spaces into plus signs.
                context.Response.AppendHeader("Content-Disposition", "attachment;filename=\"" + HttpUtility.UrlEncode(OrigName, Encoding.UTF8) + "\"");

                if (fileEncrypted)
                {
                    // 文件边下载边解密
                    #region Security Update - description, encode and decode file by block - begin
                    Byte[] buffer = new Byte[262108]; // 36*7292, 16*16383

                    // 1048432/ 65529/16383 刚好对到16字节倍数的块，
                    // 65529 -> 16383
                    // 1048432 -> 262108
                    // 262108 刚好是262146 的最大的16字节对齐的文件块长度，
                    // 我们选择这个数是为了将65536以下的文件一次性读取

                    using (FileStream f = File.OpenRead(savepath))
                    {
                        // leftLen counts down by each chunk read and ends the loop at zero.
                        Int64 leftLen = f.Length; // 文件Len
                        Int64 position = 0;

                        // One BufferEncryptor is built for the whole file from the stored key and
                        // the file length, starting at position 0, and it receives every chunk in
                        // file order.
                        BufferEncryptor encryptor = new BufferEncryptor(BufferEncryptor.GetRealKey(fileEncrypKey, f.Length), position);
                        while (leftLen > 0)
                        {
                            // Busy-waits 200 spin iterations before every read.
                            Thread.SpinWait(200);
                            // Read may return fewer bytes than the buffer holds; only readlen
                            // bytes are decrypted and written.
                            Int32 readlen = f.Read(buffer, 0, buffer.Length);// 读取最小缓冲大小的缓冲
                            if (readlen > 0)
                            {
                                encryptor.DecryptBuffer(ref buffer, readlen);
                                position += readlen;

                                context.Response.OutputStream.Write(buffer, 0, readlen);
                                leftLen = leftLen - readlen;
                            }
                        }
                    }
                    #endregion
                }
                else
                {
                    // Unencrypted files are passed by path, without being read here.
                    context.Response.WriteFile(savepath);     // 文件不需要解密，使用老方法	
                }

                if (deleteAfterDownload) // 是否下载完成后删除服务器上的文件
                {
                    context.Response.Flush(); // WriteFile 在输出时才读取文件，先输出再删除
                    ServerFile serverFile = new ServerFile();

                    // GTPFS_FileRealDelete set to 1 removes both the disk file and the record. A
                    // missing or other value only marks the record deleted and leaves the file on
                    // disk.
                    var fileMustReallyDelete = FileManager.Config["GTPFS_FileRealDelete"] ?? string.Empty;
                    if (fileMustReallyDelete == "1")
                    {
                        File.Delete(savepath);
                        serverFile.Delete(fileInfo.FileID);
                    }
                    else
                    {
                        serverFile.MarkDeleted(fileInfo.FileID);
                    }
                }

                // An empty string is the success signal ProcessRequest checks for.
                return "";
            }
            catch (Exception ex)
            {
                logger.WriteExceptionLog(ex, "文件服务,文件Url下载 UrlDownloadHandler.TryDownloadDecFile  exception");
                // The exception message is returned as error text, which ProcessRequest writes
                // with status 404.
                return ex.Message;
            }
        }
        #endregion
    }
}
