/*
 * Answers a client's connect request. It needs three request cookies, the server GUID, the
 * authorize key and the language ID, and gives an empty body when any is missing. With all three
 * it sends back the requested URL in a cookie, reports in another cookie whether
 * Configuration.ValidateFileServerGUID accepts the GUID, and writes a fixed text body. The other
 * two cookies are checked only for presence.
 */
using System;
using System.Web;
using System.Web.SessionState;
using VALRELIO.Runtime.Common;
using VALRELIO.Services.GSqlWraper;
using VALRELIO.Runtime.Common.Logging;

namespace VALRELIO.Services.FileService.Core.HttpHandler
{
    public class ConnectHandler : IHttpHandler, IRequiresSessionState
    {
        #region IHttpHandler 成员

        public bool IsReusable
        {
            get { return true; }
        }


        public void ProcessRequest(HttpContext context)
        {
            context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            context.Response.Cache.SetNoStore();

            var logger = VALRELIOLogManager.GetLogger(typeof (ConnectHandler));

            try
            {
                context.Response.Clear();
                context.Response.ContentType = "application/octet-stream";

                HttpCookie guidCookie = context.Request.Cookies[ConstDefine.REQUEST_COOKIE_ServerGUID];
                HttpCookie authKeyCookie = context.Request.Cookies[ConstDefine.REQUEST_COOKIE_AuthorizeKey];
                HttpCookie landIdCookie = context.Request.Cookies[ConstDefine.REQUEST_COOKIE_LanguageID];

                // A missing cookie is logged at debug level through a formatter delegate, and the
                // request ends with no cookies set and nothing written.
                if (guidCookie == null || authKeyCookie == null || landIdCookie == null)
                {
                    logger.WriteTraceLog(LogLevel.Debug,
                                  m =>
                                  m("文件服务  客服端连接请求验证合法性 guidCookie={0}authKeyCookie={1},landIdCookie={2}",
                                    guidCookie, authKeyCookie, landIdCookie));
                    return;
                }

                //保存客户端访问的Url地址
                string  clientRequestUrl = context.Request.Url.ToString();
                // The echoed value is the full URL of this request, query string included.
                var clientRequestUrlCookie = new HttpCookie(ConstDefine.REPONSE_COOKIE_ClientRequestUrl, clientRequestUrl);
                context.Response.Cookies.Add(clientRequestUrlCookie);

                // An invalid GUID does not stop the reply: the client gets "0" in this cookie and
                // still receives the body below.
                bool guidValid = Configuration.ValidateFileServerGUID(guidCookie.Value);
                var guidValidateCookie = new HttpCookie(ConstDefine.REPONSE_COOKIE_FileServerGuidValidated, guidValid ? "1" : "0");
                context.Response.Cookies.Add(guidValidateCookie);

                context.Response.Write("VALRELIO FileService 6.0");
                logger.WriteTraceLog(LogLevel.Debug, "文件服务  客服端连接成功");
            }
            catch (Exception ex)
            {
                logger.WriteExceptionLog(ex, "文件服务  客服端连接失败。 ");
                context.Response.Clear();
                // Unlike BrowserUploadHandler, this error XML carries only the exception message,
                // without the stack trace.
                string clientMsg = string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><root Ret=\"0\" Err=\"1\" Msg=\"{0}\" />", context.Server.HtmlEncode("ConnectHandler Exception:" + ex.Message));
                context.Response.Write(clientMsg);
            }



        }

        #endregion
    }
}
