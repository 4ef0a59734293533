/*
 * Streams a stored file to an HTTP client after three checks, and offers a second, static entry
 * point that decrypts a file while sending it. ProcessRequest looks up the record by FileID,
 * validates the key query value through Permission.ValidateActiveXDownloadKey and compares
 * viewGUID with the record. It then writes the disk file, treating a Range header as a resume
 * offset. Failed checks answer 404 with a short text, and exceptions answer 500.
 * TryDownloadDecFile sets content headers, can shorten the file name through makeShortFileName,
 * and sends the file in chunks through BufferEncryptor. It returns an empty string on success or
 * the exception message.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Text;
using System.IO;
using VALRELIO.Services.FileService.Core;
using System.Web.SessionState;
using VALRELIO.Services.FileService.Core.DAL;
namespace VALRELIO.Services.FileService.Core.HttpHandler
{
    /// <summary>
    /// 文件服务下载文件
    /// </summary>
    public class DownloadHandler
        : IHttpHandler, IRequiresSessionState
    {

        #region IHttpHandler 成员

        public bool IsReusable
        {
            get { return true; }
        }

        private bool userCanDownloadFile(int userID, string fileID)
        {
            return userID >= 0;
        }

        /// <summary>
        /// 处理 HTTP 请求的主要方法 
        /// </summary>
        /// <param name="context"></param>
        public void ProcessRequest(HttpContext context)
        {
            context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            context.Response.Cache.SetNoStore();

            var _log = VALRELIO.Runtime.Common.Logging.VALRELIOLogManager.GetLogger(typeof(DownloadHandler));
            try
            {
                string errMsg = "file not found";
                int statusCode = 404;

                long fileID = -1;
				// TryParse leaves 0, not -1, when FileID is present but not a number; the -1
				// default applies only when the value is absent.
				long.TryParse(context.Request["FileID"] ?? "-1", out fileID);

				String fileViewGUID = context.Request["viewGUID"] ?? string.Empty;
				String key = context.Request["key"] ?? string.Empty;

				// Passes false where GetInfoHandler passes its GetMD5 request flag.
				var fileInfo = FileManager.GetFileInformation( fileID, false);
				// Checks run in order: the record exists, the key validates, and viewGUID matches.
				// The first failure picks errMsg, and all three failures end in the 404 reply
				// below.
				if (fileInfo == null)
				{
					errMsg = "file id not valid";
					_log.WriteTraceLog(VALRELIO.Runtime.Common.Logging.LogLevel.Warn, m => m("文件服务，文件下载 file id not valid, fileID={0}", fileID));
				}
				else if (!Permission.ValidateActiveXDownloadKey(fileID.ToString(),  key))
				{
					errMsg = "not authorized";
					_log.WriteTraceLog(VALRELIO.Runtime.Common.Logging.LogLevel.Warn, m => m("文件服务，文件下载 not authorized,   fileID={0},key={1}", fileID, key));
				}
				else if (fileInfo.ViewGUID != fileViewGUID)
				{
					errMsg = "view guid not valid";
					_log.WriteTraceLog(VALRELIO.Runtime.Common.Logging.LogLevel.Warn, m => m("文件服务，文件下载 view guid not valid,   fileID={0},viewGUID={1}", fileID, fileViewGUID));
				}
				else //get real file
				{

					// Clearing buffered output and headers before WriteFile leaves the file bytes
					// as the whole body.
					context.Response.Clear();

					context.Response.ClearHeaders();

					//断点续传信息
					var range = context.Request.Headers["Range"];
					long offset = 0;
					if (!string.IsNullOrEmpty(range))
					{
						// Expects the form "bytes=N-": Substring(6) drops "bytes=" and Remove
						// drops the trailing dash, so "bytes=100-" gives 100. A closed range such
						// as "bytes=100-200" leaves "100-20", which fails int.Parse and falls back
						// to offset 0, sending the whole file. A header shorter than six
						// characters throws and ends in the 500 reply.
						string start = range.Substring(6);
						start = start.Remove(start.Length - 1);
						try
						{
							offset = int.Parse(start);
						}
						catch
						{
							offset = 0;
						}

					}

					//下载文件
					if (offset > 0)
					{
						// With offset 100 and FileSize 1000 the header reads "bytes 100-999/1000"
						// and WriteFile sends the remaining 900 bytes. Offset 0 keeps the default
						// status and sends everything.
						context.Response.StatusCode = 206;
						context.Response.AppendHeader("Content-Range", "bytes " + offset + "-" + (fileInfo.FileSize - 1) + "/" + fileInfo.FileSize);
					}
					// The byte count is FileSize minus offset, taken from the record rather than
					// from the disk file.
					context.Response.WriteFile(fileInfo.FileSavePathNameOnDisk, offset, fileInfo.FileSize - offset);

					// Returning here skips the error reply below, which only the three failed
					// checks reach.
					return;
				}
				
				context.Response.Clear();
				context.Response.StatusCode = statusCode;
				context.Response.Write(errMsg);

			}
			catch (Exception ex)
			{
				_log.WriteExceptionLog(ex, "文件服务下载文件 DownloadHandler exception");
				context.Response.Clear();
				context.Response.StatusCode = 500;
				context.Response.Write("DownloadHandler Exception:" + ex.Message);
			}
        }

        /// <summary>
        /// Keeps the start of the name, the three characters before the extension and the extension
        /// itself, joined by "...", for exactly fileNameMaxLen characters. With fileNameMaxLen 32
        /// and a 40-character name ending ".docx", the result is 21 leading characters, "...", 3
        /// characters and ".docx": 21+3+3+5 = 32. The caller must pass a name longer than
        /// fileNameMaxLen, and fileNameMaxLen minus the extension length minus 6 must not be
        /// negative, or Substring throws.
        /// </summary>
        private static string makeShortFileName(int fileNameMaxLen, string AOrigName)
        {
            string sfileExt = Path.GetExtension(AOrigName);
            return AOrigName.Substring(0, fileNameMaxLen - sfileExt.Length - 6) + "..." + AOrigName.Substring(AOrigName.Length - sfileExt.Length - 3, 3) + sfileExt;
        }

        /// <summary>
        /// 尝试下载扩展算法加密文件，并解密，数据传输量小于 LargeFileTransferLimitMB
        /// </summary>
        /// <param name="context"></param>
        /// <param name="fileInfo"></param>
        /// <returns></returns>
        public static string TryDownloadDecFile(HttpContext context, ServerFileInfo fileInfo)
        {
            var _log = VALRELIO.Runtime.Common.Logging.VALRELIOLogManager.GetLogger(typeof(DownloadHandler));
            try
            {
                string filePathName = fileInfo.FileSavePathNameOnDisk;
                bool isGMFile = fileInfo.FileEncryptAlgo == ConstDefine.ALGORITHM_RANDOM_NUMBER;

                // FileEncryptParam holds the integer key, and an empty value gives -1. Only a
                // positive key with the ALGORITHM_RANDOM_NUMBER algorithm passes; otherwise the
                // thrown exception becomes the returned message. A non-numeric param throws from
                // int.Parse and lands in the same catch.
                int gmKey = (!string.IsNullOrEmpty(fileInfo.FileEncryptParam)) ? int.Parse(fileInfo.FileEncryptParam) : -1;
                if (!isGMFile || gmKey <= 0)
                {
                    throw new Exception("invalid key, algorithm may not vaild");
                }

                // All three clears run before any header is set, so the reply carries only the
                // headers set below.
                context.Response.Clear();
                context.Response.ClearContent();
                context.Response.ClearHeaders();
                context.Response.Expires = 0;

                string fName = fileInfo.OrigenalFileName;
                string ext = Path.GetExtension(fName);

                string contentTypeAlgo = "application/octet-stream";

                // The m value picks the content type. "1" takes the caller's mime value when it is
                // non-empty. Absent, empty or "2" maps .doc/.dot/.docx, .xls/.xlsx, .rtf and .pdf
                // by case-insensitive extension. "3" forces application/x-download, and any other
                // value keeps application/octet-stream.
                string algo = context.Request["m"];
                if (algo != null && algo == "1")
                {
                    if (context.Request["mime"] != null && context.Request["mime"] != "")
                        contentTypeAlgo = context.Request["mime"];
                }
                else if (algo == null || algo == "" || algo == "2")
                {
                    if (ext.ToUpper() == ".DOC" || ext.ToUpper() == ".DOT" || ext.ToUpper() == ".DOCX")
                        contentTypeAlgo = "application/msword";
                    else if (ext.ToUpper() == ".XLS" || ext.ToUpper() == ".XLSX")
                        contentTypeAlgo = "application/msexcel";
                    else if (ext.ToUpper() == ".RTF")
                        contentTypeAlgo = "application/rtf";
                    else if (ext.ToUpper() == ".PDF")
                        contentTypeAlgo = "application/pdf";
                    else
                        contentTypeAlgo = "application/octet-stream";
                }
                else if (algo == "3")
                {
                    contentTypeAlgo = "application/x-download";
                }
                context.Response.ContentEncoding = System.Text.Encoding.UTF8;
                context.Response.ContentType = contentTypeAlgo;

                // Content-Length is the record's FileSize, while the loop below sends as many
                // bytes as the disk file holds.
                context.Response.AppendHeader("Content-Length", fileInfo.FileSize.ToString());

                // sfn=1 shortens names longer than 32 characters through makeShortFileName; other
                // names pass unchanged.
                if (context.Request["sfn"] != null && context.Request["sfn"] == "1") // short file name
                {
                    int fileNameMaxLen = 32;

                    if (fileNameMaxLen < 8)
                        fileNameMaxLen = 8;
                    if (fName.Length > fileNameMaxLen)
                        fName = makeShortFileName(fileNameMaxLen, fName);
                }

                context.Response.AppendHeader("Content-Disposition", "attachment;filename=\"" + fName + "\"");

                //将文件内容写入响应输出流
                const int bufLen = 256 * 1024;
                // Each chunk is 256 KiB minus 36 bytes, which is 262108 bytes, and reads use that
                // same length.
                byte[] buffer = new Byte[bufLen - 36];
                using (FileStream iStream = File.OpenRead(filePathName))
                {
                    long dataLengthToRead = iStream.Length;
                    long encSectionNo = 0;
                    // The decryptor is built once from gmKey and the disk file length, then fed
                    // every chunk in file order.
                    BufferEncryptor gmEnc = new BufferEncryptor(BufferEncryptor.GetRealKey(gmKey, iStream.Length), encSectionNo); // reset counter

                    // The loop ends when all bytes are sent or the client disconnects; after a
                    // disconnect the method still returns an empty string.
                    while (dataLengthToRead > 0 && context.Response.IsClientConnected)
                    {
                        System.Threading.Thread.SpinWait(200);

                        int lenRead = iStream.Read(buffer, 0, bufLen - 36);
                        if (lenRead > 0)
                        {
                            if (isGMFile)
                                gmEnc.DecryptBuffer(ref buffer, lenRead);

                            encSectionNo += lenRead;
                            context.Response.OutputStream.Write(buffer, 0, lenRead);
                            // Flushing after each chunk sends the headers with the first chunk and
                            // keeps at most one chunk buffered on the server.
                            context.Response.Flush(); //将头部信息和正文内容发送online

                            dataLengthToRead -= lenRead;
                        }
                    }
                }
                // An empty string means success; on failure callers get the exception message
                // instead.
                return "";
            }
            catch (Exception ex)
            {
                _log.WriteExceptionLog(ex, "文件服务,文件下载 DownloadHandler.TryDownloadDecFile exception");
                return ex.Message;
            }
        }

        #endregion IHttpHandler 成员
    }
}
