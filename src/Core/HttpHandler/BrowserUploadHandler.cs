/*
 * Takes files posted from a browser form in two steps chosen by the act parameter. The prepare act
 * returns a random string from Permission. The upload act checks the posted key and the free disk
 * space, takes IDs from ServerFile.GetNextFileIDAndName, saves the first posted file through
 * ProcessUpload and SaveFileData, and inserts its row. The ret, err and msg strings travel by ref
 * as shared status, with ret "1" for success and "0" for failure. The outcome is a redirect to
 * SuccessUrl or FailUrl, or else XML; any other act leaves the body empty.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.SessionState;
using VALRELIO.Runtime.Common;
using VALRELIO.Services.GSqlWraper;
using System.IO;
using VALRELIO.Services.FileService.Core.DAL;
using VALRELIO.Runtime.Common.Logging;

namespace VALRELIO.Services.FileService.Core.HttpHandler
{
    public class BrowserUploadHandler : IHttpHandler, IRequiresSessionState
    {
        #region IHttpHandler 成员

        /// <summary>
        /// One instance can serve many requests because the class has no fields; all per-request
        /// state lives in locals and ref parameters.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }

        //保存上传的文件内容
        private string SaveFileData(HttpPostedFile postedFile, ServerFileInfo fileInfo, ref string ret, ref string err, ref string msg)
        {

            string absoluteSaveFile = fileInfo.FileSavePathNameOnDisk;
            string absoluteSaveDir = fileInfo.FileSaveDirOnDisk;

            // The directory is created on demand. Exceptions from this or from SaveAs are not
            // caught here and reach the catch in ProcessRequest.
            if (!Directory.Exists(absoluteSaveDir))
            {
                Directory.CreateDirectory(absoluteSaveDir);
            }

            postedFile.SaveAs(absoluteSaveFile);


            ret = "1";
            err = "0";
            msg = "";
            return absoluteSaveFile;
        }

        /// <summary>
        /// Runs after GetNextFileIDAndName has set the IDs. It fills fileInfo from the request and
        /// saves the content to disk. On success ret stays "1" and fresh edit and view GUIDs are
        /// set; a missing disk file gives ret "0", err "2" and FileID -1.
        /// </summary>
        private void ProcessUpload(HttpContext context, ref ServerFileInfo fileInfo, ref string ret, ref string err, ref string msg)
        {
            var logger = VALRELIOLogManager.GetLogger(typeof (BrowserUploadHandler));

            // A browser upload arrives whole in one request, so the row is marked finished and
            // non-temporary from the start.
            fileInfo.IsUploadTemp = false;
            fileInfo.UploadTempSavePath = string.Empty;
            fileInfo.UploadFinished = 1;

            // Only the first posted file is handled; any other files in the form are ignored.
            HttpPostedFile postedFile = context.Request.Files[0];


            Random rd = new Random();
            // Next(127) yields 0 to 126, so RandomPath is one of 127 strings such as "42".
            fileInfo.RandomPath = rd.Next(127).ToString();//存储目录

            fileInfo.OrigenalFileName = Path.GetFileName(postedFile.FileName);//文件名称

            // This reads only the form. The free-space check in ProcessRequest reads AppNamespace
            // through Request[...], which also covers the query string.
            fileInfo.AppNamespace = context.Request.Form["AppNamespace"] ?? ConstDefine.VALRELIO_FS_DEFAULT_APP_NAMESPACE;
            fileInfo.StorageDirID = FileManager.SelectStorageDirID(fileInfo.AppNamespace);

            // Stored as OLE Automation date doubles to match the DbType.Double parameters of the
            // insert. The two Now calls are separate, so the values can differ by a tick.
            fileInfo.CreateTime = System.DateTime.Now.ToOADate();
            fileInfo.ModifyTime = System.DateTime.Now.ToOADate();




            // Both sizes are the posted byte count. FileSize also feeds the key when the
            // encryption parameter is stored encrypted.
            fileInfo.FileSize = postedFile.ContentLength;
            fileInfo.OrigenalFileSize = postedFile.ContentLength;

            fileInfo.FileExtendAttribute = context.Request.Form["FileExtendAttribute"] ?? string.Empty;
            fileInfo.FileHash = context.Request.Form["FileHash"] ?? string.Empty;
            fileInfo.FileSamplingHash = context.Request.Form["FileSamplingHash"] ?? string.Empty;
            fileInfo.FileHashAlgo = context.Request.Form["FileHashAlgo"] ?? string.Empty;
            fileInfo.FileDesc = context.Request.Form["FileDesc"] ?? string.Empty;
            // A missing field gives 0. A non-numeric value makes int.Parse throw, and the
            // exception reaches the catch in ProcessRequest.
            fileInfo.FileEncryptAlgo = int.Parse(context.Request.Form["FileEncrypt"] ?? "0");
            // The posted value or an empty string replaces the sequence-generated
            // ServerFileNameID; the ServerFileName built earlier is not changed.
            fileInfo.ServerFileNameID = context.Request.Form["ServerFileNameID"] ?? string.Empty;
            fileInfo.FileEncryptParam = context.Request.Form["FileEncryptParam"] ?? string.Empty;
            fileInfo.EncryptCustomAlgo = context.Request.Form["EncryptCustomAlgo"] ?? string.Empty;
            fileInfo.EncryptCustomAlgoParam = context.Request.Form["EncryptCustomAlgoParam"] ?? string.Empty;
            // Only the exact text "1" makes the file active; any other value, or no field, gives
            // 0.
            fileInfo.Active = (context.Request.Form["Active"] != null && context.Request.Form["Active"] == "1") ? (short)1 : (short)0;

            fileInfo.UploadIp = context.Request.ServerVariables["REMOTE_ADDR"];



            //将文件保存到磁盘，返回保存的文件路径
            string savedPathName = SaveFileData(postedFile, fileInfo, ref ret, ref err, ref msg);
            if (savedPathName == "")
            {
                //ret,err,msg已经在调用函数里赋值
                return;
            }


            //如果上传完成，但是请求服务器目录未生成文件， 则报告错误
            if (fileInfo.UploadFinished == 1 && !File.Exists(savedPathName))
            {
                // err "2" marks a missing disk file, apart from the err "1" used for ID and
                // database failures.
                fileInfo.FileID = -1;
                ret = "0";
                err = "2";
                msg = "未能在服务器建立磁盘文件，可能无权写入存储目录，请联系管理员检查服务器设置！";

                logger.WriteSystemLog(LogLevel.Fatal, "文件服务 浏览器上传文件，未能在服务器建立磁盘文件，可能无权写入存储目录，请联系管理员检查服务器设置！");
            }
            else
            {
                //成功后 设置文件上传时间
                fileInfo.UploadTime = System.DateTime.Now;

                //设置文件的读取和编辑guid
                fileInfo.EditGUID = Guid.NewGuid().ToString().Replace("-", "");
                // Each GUID is 32 hex digits once its four hyphens are removed. The ServerFile
                // methods that take an edit GUID check EditGUID, and GetSingleFileInfo(fileID,
                // viewGUID) checks ViewGUID.
                fileInfo.ViewGUID = Guid.NewGuid().ToString().Replace("-", "");
            }
        }

        /// <summary>
        /// Appends the failure status, using "&amp;" when url already has a "?" after its first
        /// character and "?" otherwise. Only msg is URL-encoded, and a leading "~/" is not resolved
        /// here. Example: "fail.aspx?a=1" with ret "0" and err "1" becomes
        /// "fail.aspx?a=1&amp;Result=fail&amp;Ret=0&amp;Err=1&amp;Msg=" plus the encoded message.
        /// </summary>
        private string _getFailRedirectUrl(HttpContext context, string url, string ret, string err, string msg)
        {
            string tmp = url;
            if (tmp.IndexOf("?") > 0)
            {
                tmp += "&";
            }
            else
            {
                tmp += "?";
            }
            tmp += "Result=fail&Ret=" + ret + "&Err=" + err + "&Msg=" + context.Server.UrlEncode(msg);
            return tmp;

        }

        private string _getSuccessRedirect(HttpContext context, string url, string fileId, string viewGuid,
                                           string editGuid)
        {
            string tmp = url;

            if (tmp.StartsWith("~/"))
            {
                string path = context.Request.ApplicationPath;

                if (!path.EndsWith("/"))
                {
                    path = path + "/";
                }

                // Example: ApplicationPath "/fs" and url "~/done.aspx" give "/fs/done.aspx"; at
                // the site root ApplicationPath is "/" and the result is "/done.aspx". url and tmp
                // are still equal here, so the Substring length fits.
                tmp = path + tmp.Substring(2, url.Length - 2);
            }

            if (tmp.IndexOf("?") > 0)
            {
                tmp += "&";
            }
            else
            {
                tmp += "?";
            }
            tmp += "Result=success&FileID=" + fileId + "&ViewGuid=" + viewGuid + "&EditGuid=" + editGuid;

            return tmp;
        }

        public void ProcessRequest(HttpContext context)
        {
            var logger = VALRELIOLogManager.GetLogger(typeof (BrowserUploadHandler));

            context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            context.Response.Cache.SetNoStore();


            string ret = "";
            string err = "";
            string msg = "";

            StringBuilder strBuilder = new StringBuilder();

            // Read before the try so the catch can still redirect to FailUrl.
            string successUrl = context.Request["SuccessUrl"];
            string failUrl = context.Request["FailUrl"];

            try
            {
                ServerFileInfo fileInfo = new ServerFileInfo();
                ServerFile serverFile = new ServerFile();

                string act = context.Request["act"];
                // The prepare step only returns the random string for the given algo; no file or
                // row is created.
                if (act == ConstDefine.Act_PrepareBrowserUpload)
                {
                    //生成K验证数据
                    string algo = context.Request["algo"];
                    string rs = Permission.CreateBrowserUploadRandomString(algo);
                    context.Response.Clear();
                    context.Response.ContentType = "text/plain";
                    context.Response.Write(rs);
                    return;
                }
                if (act == ConstDefine.Act_BrowserUpload)
                {
                    //新建直接上传
                    //验证Key
                    string key = context.Request["key"] ?? string.Empty;
                    // A failed check throws, so the client gets a redirect to FailUrl or an XML
                    // error from the catch.
                    if (!Permission.ValidateBrowserUploadKey(key))
                    {
                        throw new Exception("not authorized");
                    }

                    //判断磁盘可用空间是否够用
                    string appNS = context.Request["AppNamespace"] ?? ConstDefine.VALRELIO_FS_DEFAULT_APP_NAMESPACE;
                    string storageDirID = FileManager.SelectStorageDirID(appNS);
                    string storagePath = FileManager.GetStorageDataFilesDirectory(storageDirID);

                    if (!string.IsNullOrEmpty(storagePath))
                    {

                        long freeSpace = FileManager.GetDiskFreeSpace(storagePath);
                        HttpPostedFile postedFile = context.Request.Files[0];
                        long uploadSpace = postedFile.ContentLength;
                        // Keeps 8 MiB (8,388,608 bytes) of headroom beyond the upload. Example:
                        // with 50,000,000 bytes free, a 42,000,000-byte file needs 50,388,608 and
                        // is refused.
                        if ((uploadSpace + 1024*1024*8) > freeSpace)
                        {
                            throw new Exception("not enouth free disk space");
                        }
                    }
                    else
                    {
                        throw new Exception("can not locate data files storage directory");
                    }

                    if (ServerFile.GetNextFileIDAndName(ref fileInfo) == false)
                    {
                        fileInfo.FileID = -1;
                        ret = "0";
                        err = "1";
                        msg = "无法生成新的文件ID";

                        strBuilder.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                        strBuilder.Append("<root Ret=\"" + ret + "\" Err=\"" + err + "\" Msg=\"" + msg + "\">  ");
                        strBuilder.Append("<data FileID=\"" + fileInfo.FileID + "\"  FileSize=\"" + fileInfo.FileSize +
                                          "\" OrigName=\"" + HttpUtility.HtmlEncode(fileInfo.OrigenalFileName) +
                                          "\" CreateTime=\"" + fileInfo.CreateTime + "\" ModifiedTime=\"" +
                                          fileInfo.ModifyTime + "\" FileEncrypt=\"" + fileInfo.FileEncryptAlgo +
                                          "\" FileDesc=\"" + HttpUtility.HtmlEncode(fileInfo.FileDesc) +
                                          "\"  FileVerStr=\"" + fileInfo.FileVerStr + "\" />");
                        strBuilder.Append("</root>");
                        context.Response.Clear();
                        context.Response.ContentType = "text/plain";
                        context.Response.Write(strBuilder.ToString());

                        logger.WriteTraceLog(LogLevel.Debug,  "文件服务，浏览器上传文件: ServerFile.GetNextFileIDAndName 无法生成新的文件ID");
                        return;
                    }


                    ProcessUpload(context, ref fileInfo, ref ret, ref err, ref msg);

                    //文件保存成功后，将文件信息写入数据库
                    if (ret != "0")
                    {
                        // Reached only when the file is on disk. A result of 0 becomes full
                        // success, and any other result becomes err "1".
                        int result = serverFile.InsertUploadFileInfo(fileInfo);
                        if (result == 0)
                        {
                            ret = "1";
                            err = "0";
                            msg = "";
                        }
                        else
                        {
                            ret = "0";
                            err = "1";
                            msg = "文件信息未能写入数据库，请联系管理员！";
                        }
                    }
                    

                    // Redirect(url, false) does not end the response, so the return after it keeps
                    // the XML below from also being written. With no URL given, the code falls
                    // through to the XML.
                    if (ret == "0") //如果出错，则根据URL重定向
                    {
                        if (!string.IsNullOrEmpty(failUrl))
                        {
                            context.Response.Redirect(this._getFailRedirectUrl(context, failUrl, "0", err, msg), false);
                            return;
                        }
                    }
                    else
                    {
                        //是否进行重定向
                        if (!string.IsNullOrEmpty(successUrl))
                        {

                            context.Response.Redirect(this._getSuccessRedirect(context, successUrl, fileInfo.FileID.ToString(), fileInfo.ViewGUID, fileInfo.EditGUID), false);
                            return;
                        }
                    }

                    //如果未重定向，则返回xml
                    strBuilder.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                    // Only msg, the original name and the description are HTML-encoded. GUIDs are
                    // set only on success, so a failure reply carries whatever the object held.
                    strBuilder.Append("<root Ret=\"" + ret + "\" Err=\"" + err + "\" Msg=\"" + HttpUtility.HtmlEncode(msg) + "\">  ");
                    strBuilder.Append("<data FileID=\"" + fileInfo.FileID + "\" EditGuid=\"" + fileInfo.EditGUID + "\" ViewGuid=\"" + fileInfo.ViewGUID + "\"  FileSize=\"" + fileInfo.FileSize +
                                      "\" OrigName=\"" + HttpUtility.HtmlEncode(fileInfo.OrigenalFileName) +
                                      "\" CreateTime=\"" + fileInfo.CreateTime + "\" ModifiedTime=\"" +
                                      fileInfo.ModifyTime + "\" FileEncrypt=\"" + fileInfo.FileEncryptAlgo + "\" FormDataEncryptAlgorithm=\"" + fileInfo.FormDataEncryptAlgorithm +  "\" FormDataEncryptKey=\"" + fileInfo.FormDataEncryptKey +
                                      "\" FileDesc=\"" + HttpUtility.HtmlEncode(fileInfo.FileDesc) +
                                      "\"/>");
                    strBuilder.Append("</root>");
                    context.Response.Clear();
                    context.Response.ContentType = "text/plain";
                    context.Response.Write(strBuilder.ToString());
                    return;
                }
            }
            catch (Exception ex)
            {
                // Key, space, parse and save errors all land here. The client gets Ret "0" Err "1"
                // either by a FailUrl redirect or as XML whose Msg holds the exception message and
                // stack trace.
                logger.WriteExceptionLog(ex, "文件服务 浏览器上传文件:BrowserUploadHandler exception");

                if (!string.IsNullOrEmpty(failUrl))
                {
                    context.Response.Redirect(_getFailRedirectUrl(context, failUrl, "0", "1", ex.Message), false);
                }
                else
                {
                    string clientMsg = string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><root Ret=\"0\" Err=\"1\" Msg=\"{0}\" />", context.Server.HtmlEncode("UploadHandler Exception:" + ex.Message + "\r\n" + ex.StackTrace));
                    context.Response.Write(clientMsg);
                }

            }


        }

        #endregion
    }
}
