/*
 * Serves an HTTP POST that deletes one stored file and answers with a small XML document.
 * ProcessRequest checks the form field act and calls DeleteFile. DeleteFile loads the record by
 * FileID and requires the posted EditGuid to match it. Depending on configuration, it then either
 * removes both the disk file and the database row or only marks the row deleted. DeleteFile hands
 * back its outcome through ref parameters (the record plus Ret, Err and Msg strings), which
 * ProcessRequest turns into root and data elements. Any exception escaping DeleteFile becomes a
 * single root element with Err=1.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.SessionState;
using VALRELIO.Services.FileService.Core.DAL;

namespace VALRELIO.Services.FileService.Core.HttpHandler
{
	public class DeleteHandler
		: IHttpHandler, IRequiresSessionState
	{
		public bool IsReusable
		{
			get { return true; }
		}

		/// <summary>
		/// Results come back only through the ref arguments. Success gives ret "3" and err "0".
		/// Failures give ret "0": err "1" for a record already flagged deleted, and err "3" for a
		/// missing record, an EditGuid mismatch or a failed delete. On the first three failures
		/// fileInfo is replaced by a placeholder with FileID -1; after a failed delete it still
		/// holds the loaded record. fileUrl is not assigned here, so FileUrl in the reply stays the
		/// empty string ProcessRequest passed in.
		/// </summary>
		private void DeleteFile(ref ServerFileInfo fileInfo, ref string fileUrl, ref string ret, ref string err, ref string msg)
		{
			var _log = VALRELIO.Runtime.Common.Logging.VALRELIOLogManager.GetLogger(typeof(DeleteHandler));

			string strFileID = HttpContext.Current.Request.Form["FileID"];
			string strEditGuid = HttpContext.Current.Request.Form["EditGuid"];
            ServerFile sf = new ServerFile();
            // Convert.ToInt64 turns a missing FileID into 0, which fails the FileID > 0 test
            // below. A non-numeric value throws outside any try here and ends in the Err=1 reply
            // of ProcessRequest.
            fileInfo = sf.GetSingleFileInfo(Convert.ToInt64(strFileID));
		    // Keeps the loaded record so the deferred log lambdas still see its values after
		    // fileInfo is replaced by a placeholder.
		    var _errorFileInfo = fileInfo;
			if (fileInfo != null && fileInfo.FileID > 0)
			{
				if (fileInfo.Deleted == 1)
				{
					fileInfo = new ServerFileInfo { FileID = -1 };
					ret = "0";
					err = "1";
					msg = "服务端文件已不存在，可能已被删除或者磁盘文件损坏，请联系管理员！";
					_log.WriteSystemLog(VALRELIO.Runtime.Common.Logging.LogLevel.Debug, m => m("文件服务 文件删除， DeleteHandler.DeleteFile 服务端文件已不存在，可能已被删除或者磁盘文件损坏。fileID={0},deleted={1}", strFileID, _errorFileInfo.Deleted));
					return;
				}

                // The EditGuid works as the right to delete: only a caller that posts the record's
                // own EditGUID reaches the delete branch.
                if (strEditGuid == fileInfo.EditGUID)
                {
                    string filePathName = fileInfo.FileSavePathNameOnDisk;

                    try
                    {
                        // A missing setting falls back to empty, which selects the soft delete;
                        // only the exact value "1" removes the disk file and the row.
                        string fileMustReallyDelete = (FileManager.Config["GTPFS_FileRealDelete"]) ?? string.Empty;
                        if (fileMustReallyDelete == "1")
                        {
                            // The disk file goes first. If File.Delete throws, sf.Delete is
                            // skipped, the row survives, and the catch reports err "3" with the
                            // exception message.
                            File.Delete(filePathName);
                            sf.Delete(fileInfo.FileID);
                            _log.WriteSystemLog(VALRELIO.Runtime.Common.Logging.LogLevel.Debug, "文件服务 文件删除   成功删除服务端文件。");
                        }
                        else
                        {
                            // Leaves the disk file untouched and only updates the row through
                            // MarkDeleted.
                            sf.MarkDeleted(fileInfo.FileID);
                            _log.WriteSystemLog(VALRELIO.Runtime.Common.Logging.LogLevel.Debug, "文件服务  文件删除  成功删除服务端文件。");
                        }
                        ret = "3";
                        err = "0";
                        msg = "";
                    }
                    catch (Exception ex)
                    {
                        strFileID = "-1";
                        ret = "0";
                        err = "3";
                        msg = ex.Message;
                        _log.WriteExceptionLog(ex, m => m("文件服务 文件删除:DeleteHandler.DeleteFile exception：fileID={0}, fileName={1}", _errorFileInfo.FileID, _errorFileInfo.FileSavePathNameOnDisk));
                    }
                }
                else
                {
                    fileInfo = new ServerFileInfo { FileID = -1 };
                    ret = "0";
                    err = "3";
                    msg = "无权限删除！";
                    _log.WriteTraceLog(VALRELIO.Runtime.Common.Logging.LogLevel.Warn, m => m("文件服务，文件删除 DeleteHandler.DeleteFile: 无权限删除！ fileID={0},editGuid={1}", strFileID, strEditGuid));
                    return;
                }
			}
			else
			{
				fileInfo = new ServerFileInfo { FileID = -1 };
				ret = "0";
				err = "3";
				msg = "服务端文件已不存在，可能已被删除或者磁盘文件损坏，请联系管理员！";

				_log.WriteTraceLog(VALRELIO.Runtime.Common.Logging.LogLevel.Warn, m => m("文件服务，文件删除 DeleteHandler.DeleteFile: 服务端文件已不存在，可能已被删除或者磁盘文件损坏！ fileID={0},editGuid={1}", strFileID, strEditGuid));
			}
		}

		public void ProcessRequest(HttpContext context)
		{
			// Both calls keep proxies and browsers from caching the reply, so repeated requests
			// are not answered from a cache.
			context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
			context.Response.Cache.SetNoStore();

			var _log = VALRELIO.Runtime.Common.Logging.VALRELIOLogManager.GetLogger(typeof(DeleteHandler));
			try
			{
				string strRet = "";
				string strErr = "";
				string strMsg = "";

				string strAct = "";
				string fileUrl = "";

                StringBuilder sbFile = new StringBuilder();
                sbFile.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                ServerFileInfo fileInfo = new ServerFileInfo();
                strAct = HttpContext.Current.Request.Form["act"];
                // Any other act value yields an empty root element with no data child.
                if (strAct == ConstDefine.Act_DeleteFile)
                {
                    DeleteFile(ref fileInfo, ref fileUrl, ref strRet, ref strErr, ref strMsg);
                    // Msg and the free-text fields are HTML-encoded so quotes or angle brackets in
                    // them cannot end the attribute early; numeric and date fields are written as
                    // their ToString text.
                    sbFile.Append("<root Ret=\"" + strRet + "\" Err=\"" + strErr + "\" Msg=\"" + HttpUtility.HtmlEncode(strMsg) + "\">  ");
                    sbFile.Append("<data FileID=\"" + fileInfo.FileID + "\"  FileSize=\"" + fileInfo.FileSize + "\" OrigName=\"" + HttpUtility.HtmlEncode(fileInfo.OrigenalFileName) +
                     "\" CreateTime=\"" + fileInfo.CreateTime + "\" ModifiedTime=\"" + fileInfo.ModifyTime + "\" FileEncrypt=\"" + fileInfo.FileEncryptAlgo + "\" FileDesc=\"" + HttpUtility.HtmlEncode(fileInfo.FileDesc) + "\" FileUrl=\"" + fileUrl + "\"/>");
                }
                else
                {
                    sbFile.Append("<root>");
                }
                sbFile.Append("</root>");

                context.Response.Write(sbFile.ToString());
			    _log.WriteTraceLog(VALRELIO.Runtime.Common.Logging.LogLevel.Warn, m => m("文件服务，文件删除成功,返回信息:={0}", sbFile.ToString()));

			}
			catch (Exception e)
			{
				_log.WriteExceptionLog(e, "文件服务 文件删除 DeleteHandler exception");

				// Clear drops anything already buffered, so the client receives only this
				// one-element reply.
				context.Response.Clear();
				string xmlStr = String.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><root Ret=\"0\" Err=\"1\" Msg=\"{0}\" />", context.Server.HtmlEncode("DeleteHandler Exception:" + e.Message));
				context.Response.Write(xmlStr);
			}
		}
	}
}
