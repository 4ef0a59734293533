/*
 * Answers several file-service requests chosen by the act value: a random string for URL
 * downloads, a file's metadata, a new server file name before upload, and a physical copy of a
 * stored file. ProcessRequest dispatches each act to its own private method. Each method clears
 * the response and writes an XML reply: a root element carrying Ret, Err and Msg, plus a data
 * element with file fields. _processGetPlatFileInfo relies on _getPlatFileInfo, which validates
 * the record and returns its result through ref parameters. Exceptions from any branch become a
 * root element with Err=1, and an unknown act writes no body.
 */
using System;
using System.Configuration;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Xml.XPath;
using VALRELIO.Services.FileService.Core;
using VALRELIO.Services.FileService.Core.DAL;

namespace VALRELIO.Services.FileService.Core.HttpHandler
{
    /// <summary>
    /// 文件服务 提供访问清单外的其他功能都会用到
    /// </summary>
    public class GetInfoHandler : IHttpHandler, IRequiresSessionState
    {
        #region IHttpHandler 成员

        public bool IsReusable
        {
            get { return true; }
        }

		/// <summary>
		/// 生成自定义加密算法客户端KEY文本
		/// </summary>
		/// <param name="sFileCustomEncryptAlgo"></param>
		/// <param name="sFileCustomEncryptAlgoParam"></param>
		/// <param name="filePathName"></param>
		/// <param name="customClientData"></param>
		/// <returns></returns>
		string MakeCustomEncryptAlgoClientKey(string sFileCustomEncryptAlgo, string sFileCustomEncryptAlgoParam, string filePathName, string customClientData)
		{
			string result = "";
			int AEncryptAlgo = 0;
			if (AEncryptAlgo == 0)
			{
				// standar code, no authentication
				return result;
			}
			else
			{
				return "";
			}
		}


		/// <summary>
		/// 取得平台文件的信息
		/// </summary>
		/// <param name="fileID"></param>
		/// <param name="viewGUID"></param>
		/// <param name="getFileMd5"></param>
		/// <param name="serverFileInfo"></param>
		/// <param name="fileCustomEncryptAlgoClientKey"></param>
		/// <param name="ret"></param>
		/// <param name="err"></param>
		/// <param name="msg"></param>
		private void _getPlatFileInfo(long fileID, string viewGUID, bool getFileMd5, ref ServerFileInfo serverFileInfo, ref string fileCustomEncryptAlgoClientKey, ref string ret, ref string err, ref string msg)
		{
			var _log = VALRELIO.Runtime.Common.Logging.VALRELIOLogManager.GetLogger(typeof(GetInfoHandler));

			// The result is checked in a fixed order: missing record (FileID below 1, err "2"),
			// deleted (err "1"), unfinished upload (err "2"), then viewGUID mismatch (err "2").
			// Only a record passing all four yields ret "2" and err "0".
			serverFileInfo = FileManager.GetFileInformation(fileID, getFileMd5);
			// Saved so the deferred log messages report the loaded record after serverFileInfo is
			// swapped for the FileID -1 placeholder.
			var _logFileInfo = serverFileInfo;
			if (serverFileInfo.FileID < 1)
			{
				// Each failure replaces the record with a placeholder, so the reply shows FileID
				// -1 and default values instead of the stored metadata.
				serverFileInfo = new ServerFileInfo { FileID = -1 };
				ret = "0";
				err = "2";
				msg = "服务端文件不存在，请联系管理员！";
				_log.WriteSystemLog(VALRELIO.Runtime.Common.Logging.LogLevel.Debug, m => m("文件服务   GetInfoHandler.GetPlatFileInfo  服务端文件不存在,fileID={0}", _logFileInfo.FileID));
				return;
			}			
			if (serverFileInfo.Deleted == 1)
			{
				serverFileInfo = new ServerFileInfo { FileID = -1 };
				ret = "0";
				err = "1";
				msg = "服务端文件不存在，可能已被删除，请联系管理员！";
				_log.WriteSystemLog(VALRELIO.Runtime.Common.Logging.LogLevel.Debug, m => m("文件服务   GetInfoHandler.GetPlatFileInfo  服务端文件不存在，可能已被删除,fileID={0},deleted={1}", _logFileInfo.FileID, _logFileInfo.Deleted));
				return;
			}
			if (serverFileInfo.UploadFinished == 0)
			{
				serverFileInfo = new ServerFileInfo { FileID = -1 };
				ret = "0";
				err = "2";
				msg = "服务端文件不存在，可能已被删除或者磁盘文件损坏，请联系管理员！";
				_log.WriteSystemLog(VALRELIO.Runtime.Common.Logging.LogLevel.Debug, m => m("文件服务   GetInfoHandler.GetPlatFileInfo  服务端文件不存在，可能已被删除或者磁盘文件损坏,fileID={0},uploadFinished={1}", _logFileInfo.FileID, _logFileInfo.UploadFinished));
				return;
			}
			// viewGUID works as the read permission: a caller must present the record's exact
			// ViewGUID to get its details.
			if (viewGUID != serverFileInfo.ViewGUID)
			{
				serverFileInfo = new ServerFileInfo { FileID = -1 };
				ret = "0";
				err = "2";
				msg = "无权限浏览！";
				_log.WriteSystemLog(VALRELIO.Runtime.Common.Logging.LogLevel.Debug, m => m("文件服务   GetInfoHandler.GetPlatFileInfo  无权限浏览,fileID={0},viewGUID={1}", _logFileInfo.FileID, viewGUID));
				return;
			}

		    ret = "2";
			err = "0";
			msg = "";


		}

		private void _processGetPlatFileInfo_GetRndStr(HttpContext context)
		{
			long fileID = -1;
			// A missing FileID stays -1, but a non-numeric one becomes 0 through TryParse.
			long.TryParse(context.Request["FileID"] ?? "-1", out fileID);
			var urlAlgo = context.Request["algo"];

			// Writes the string from Permission.CreateUrlDownloadRandomString as plain text; algo
			// is passed as received and is null when absent.
			var key = Permission.CreateUrlDownloadRandomString(fileID, urlAlgo);
			context.Response.Clear();
			context.Response.ContentType = "text/plain";
			context.Response.Write(key);
		}

		private void _processGetPlatFileInfo(HttpContext context)
		{
			

			StringBuilder sbXmlBuilder = new StringBuilder();
			string ret = "";
			string err = "";
			string msg = "";
			string fileCustomEncryptAlgoClientKey = "";
            ServerFileInfo serverFileInfo = new ServerFileInfo();

			
			long fileID = -1;
			long.TryParse(context.Request["FileID"] ?? "-1", out fileID);
			string viewGUID = context.Request["ViewGuid"] ?? string.Empty;
			bool getMD5 = (context.Request["GetMD5"]  ?? string.Empty) == "1";

			String key = context.Request["key"] ?? string.Empty;
			// True when no key is sent or Permission.ValidateUrlDownloadKey rejects it. Only a
			// validated key skips the TryEncryptServerResponseData call below.
			bool withoutKeyDownloadFile = string.IsNullOrEmpty(key) || !Permission.ValidateUrlDownloadKey(fileID, key);

			_getPlatFileInfo(fileID, viewGUID, getMD5, ref serverFileInfo, ref fileCustomEncryptAlgoClientKey, ref ret, ref err, ref msg);
			// Msg is encoded once here and written as is into the root attribute.
			msg = HttpUtility.HtmlEncode(msg);

			if (withoutKeyDownloadFile)
				serverFileInfo.TryEncryptServerResponseData();

			
            sbXmlBuilder.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sbXmlBuilder.Append("<root Ret=\"" + ret + "\" Err=\"" + err + "\" Msg=\"" + msg + "\">  ");
            // Only the free-text fields are HTML-encoded; identifiers, hashes and encryption
            // values are written as their plain text.
            sbXmlBuilder.Append("<data FileID=\"" + serverFileInfo.FileID + "\" FileSize=\"" + serverFileInfo.FileSize + "\" OrigName=\"" + HttpUtility.HtmlEncode(serverFileInfo.OrigenalFileName) +
                "\" CreateTime=\"" + serverFileInfo.CreateTime + "\" ModifiedTime=\"" + serverFileInfo.ModifyTime + "\" FileEncrypt=\"" + serverFileInfo.FileEncryptAlgo +
                "\" FileEncryptParam=\"" + serverFileInfo.FileEncryptParam +
                "\" FileDesc=\"" + HttpUtility.HtmlEncode(serverFileInfo.FileDesc) +
                "\" ExtendAttribute=\"" + HttpUtility.HtmlEncode(serverFileInfo.FileExtendAttribute) +
                "\" FileHash=\"" + serverFileInfo.FileHash + "\" FileHashAlgo=\"" + serverFileInfo.FileHashAlgo +
                "\" ServerFileMD5=\"" + serverFileInfo.ServerFileMD5 + "\" FileSamplingHash=\"" + HttpUtility.HtmlEncode(serverFileInfo.FileSamplingHash) +
				"\" FileVerStr=\"" + serverFileInfo.FileVerStr +
				"\" CustomEncryptAlgo=\"" + serverFileInfo.EncryptCustomAlgo + "\" CustomEncryptAlgoParam=\"" + serverFileInfo.EncryptCustomAlgoParam +
                "\" CustomEncryptAlgoClientKey=\"" + fileCustomEncryptAlgoClientKey +
				"\" FormDataEncryptAlgorithm=\"" + serverFileInfo.FormDataEncryptAlgorithm + "\" FormDataEncryptKey=\"" + serverFileInfo.FormDataEncryptKey +
				"\"/>");
            sbXmlBuilder.Append("</root>");
			
            context.Response.Clear();
            context.Response.Write(sbXmlBuilder.ToString());
		}

		private void _processPrepareUpload(HttpContext context)
		{
			var _log = VALRELIO.Runtime.Common.Logging.VALRELIOLogManager.GetLogger(typeof(GetInfoHandler));

			StringBuilder sbXmlBuilder = new StringBuilder();
			string ret = "";
			string err = "";
			string msg = "";
			string fileCustomEncryptAlgoClientKey = "";
			ServerFileInfo serverFileInfo = new ServerFileInfo();

			// GetNextFileIDAndName fills serverFileInfo, including the ServerFileNameID the reply
			// returns. A false result ends the request with an Err=1 reply and a message.
			if (!ServerFile.GetNextFileIDAndName(ref serverFileInfo))
			{
				msg = "无法生成新的文件ID";
				string xmlStr = String.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><root Ret=\"0\" Err=\"1\" Msg=\"{0}\" />", context.Server.HtmlEncode(msg));
				context.Response.Clear();
				context.Response.Write(xmlStr);
				_log.WriteTraceLog(VALRELIO.Runtime.Common.Logging.LogLevel.Warn, "文件服务 GetInfoHandler._processPrepareUpload  无法生成新的文件ID");
				return;
			}
			
			// FileID is reset to -1 whatever GetNextFileIDAndName set, matching the fixed
			// FileID="-1" in the reply; ret "10" tags this answer.
			serverFileInfo.FileID = -1;
			serverFileInfo.OrigenalFileName = context.Request["OrigName"] ?? string.Empty;
			serverFileInfo.FileSamplingHash = context.Request["FileSamplingHash"] ?? string.Empty;
			err = "0";
			ret = "10";

			// The algorithm and its configuration text come from Configuration, so every upload
			// prepared here gets the server-wide setting.
			serverFileInfo.FileEncryptAlgo = Configuration.UploadEncryptAlgorithm;
			
			string uploadEncryptAlgorithmConfig = Configuration.UploadEncryptAlgorithmConfig;

			msg = HttpUtility.HtmlEncode(msg);

			serverFileInfo.TryEncryptServerResponseData();

			sbXmlBuilder.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
			sbXmlBuilder.Append("<root Ret=\"" + ret + "\" Err=\"" + err + "\" Msg=\"" + msg + "\">  ");
			sbXmlBuilder.Append("<data FileID=\"-1\" ServerFileNameID=\"" + serverFileInfo.ServerFileNameID.ToString() +
				"\" FileEncrypt=\"" + Configuration.UploadEncryptAlgorithm + "\" FileEncryptAlgoConfig=\"" + uploadEncryptAlgorithmConfig +
				"\" CustomEncryptAlgoClientKey=\"" + fileCustomEncryptAlgoClientKey +
				"\" FormDataEncryptAlgorithm=\"" + serverFileInfo.FormDataEncryptAlgorithm + "\" FormDataEncryptKey=\"" + serverFileInfo.FormDataEncryptKey +
				"\"/>");
			sbXmlBuilder.Append("</root>");

			context.Response.Clear();
			context.Response.Write(sbXmlBuilder.ToString());
		}

        /// <summary>
        /// 处理 HTTP 请求的主要方法 
        /// </summary>
        /// <param name="context"></param>
        public void ProcessRequest(HttpContext context)
        {
			context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
			context.Response.Cache.SetNoStore();

			try
			{
				// The HttpRequest indexer searches the query string, form, cookies and server
				// variables, so act may come from either a GET or a POST.
				String act = context.Request["act"] ?? string.Empty;
				if (act == ConstDefine.Act_GetPlatFileInfo_GetRndStr) // GET_FILEURL_RND_PARAM_CODE
				{
					_processGetPlatFileInfo_GetRndStr(context);
				}
				else if (act == ConstDefine.Act_GetPlatFileInfo) // GET_FILEINFO_CODE
				{
					_processGetPlatFileInfo( context);
				}
				else if (act == ConstDefine.Act_PrepareUpload) // PREPARE_UPLOAD_CODE
				{
					_processPrepareUpload( context);
				}
				else if (act == ConstDefine.Act_PhysicalCopy) // XOA_FILECOPY_CODE
				{
					_processPhysicalCopy( context);
				}
			}
			catch (Exception ex)
			{
				var _log = VALRELIO.Runtime.Common.Logging.VALRELIOLogManager.GetLogger(typeof(GetInfoHandler));
				_log.WriteExceptionLog(ex, "文件服务 GetInfoHandler exception");

				context.Response.Clear(); 
				string xmlStr = String.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><root Ret=\"0\" Err=\"1\" Msg=\"{0}\" />", context.Server.HtmlEncode("GetInfoHandler Exception:" + ex.Message));
				context.Response.Write(xmlStr);
			}
        }

        #endregion IHttpHandler 成员


		private void _processPhysicalCopy(HttpContext context )
		{
			//XOA_FILECOPY_CODE

			
			long fileID = -1;
			long.TryParse(context.Request["FileID"] ?? "-1", out fileID);

			var viewGuid = context.Request["ViewGuid"] ?? string.Empty;
			var newAppNamespace = context.Request["NewAppNamespace"] ?? string.Empty;
			var newDesc = context.Request["NewDesc"] ?? string.Empty;
			var newExtendAttr = context.Request["NewExtendAttr"] ?? string.Empty;

			string errMsg = "";
			// PhysicalCopy returns the new record, or null, in which case errMsg is sent back in
			// an Err=1 reply.
			var copiedFile = FileManager.PhysicalCopy(fileID, viewGuid, newAppNamespace, newDesc, newExtendAttr,  out errMsg);
			if (copiedFile != null)
			{
				StringBuilder buff = new StringBuilder();

				// As with unkeyed metadata requests, the copy's record goes through
				// TryEncryptServerResponseData before its fields are written.
				copiedFile.TryEncryptServerResponseData();

				//返回XML信息
				string ret = "16";		// XOA_FILECOPY_CODE
				string err = "0";
				string msg = "";

				buff.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
				buff.Append("<root Ret=\"" + ret + "\" Err=\"" + err + "\" Msg=\"" + msg + "\">  ");
				// Unlike the metadata reply, this one also returns the copy's EditGuid and
				// ViewGuid, the values that DeleteHandler and the metadata check compare against.
				buff.Append("<data FileID=\"" + copiedFile.FileID + "\" FileSize=\"" + copiedFile.FileSize + "\" OrigName=\"" + HttpUtility.HtmlEncode(copiedFile.OrigenalFileName) +
				"\" CreateTime=\"" + copiedFile.CreateTime + "\" ModifiedTime=\"" + copiedFile.ModifyTime + "\" FileEncrypt=\"" + copiedFile.FileEncryptAlgo +
				"\" FileEncryptParam=\"" + copiedFile.FileEncryptParam + "\" FileDesc=\"" + HttpUtility.HtmlEncode(copiedFile.FileDesc) +
				"\" ExtendAttribute=\"" + HttpUtility.HtmlEncode(copiedFile.FileExtendAttribute) + "\" FileHash=\"" + copiedFile.FileHash + "\" FileHashAlgo=\"" + copiedFile.FileHashAlgo +
				"\" FileSamplingHash=\"" + HttpUtility.HtmlEncode(copiedFile.FileSamplingHash) +
				"\" EditGuid=\"" + copiedFile.EditGUID +
				"\" ViewGuid=\"" + copiedFile.ViewGUID +
				"\" FileVerStr=\"" + copiedFile.FileVerStr +
				"\" FormDataEncryptAlgorithm=\"" + copiedFile.FormDataEncryptAlgorithm + "\" FormDataEncryptKey=\"" + copiedFile.FormDataEncryptKey +
				"\"/>");
				buff.Append("</root>");

				context.Response.Clear();
				context.Response.Write(buff.ToString());
			}
			else
			{
				context.Response.Clear();
				string xmlStr = String.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><root Ret=\"0\" Err=\"1\" Msg=\"{0}\" />", context.Server.HtmlEncode(errMsg));
				context.Response.Write(xmlStr);
			}
		}
    }
}
