/*
 * Answers every request with headers that forbid caching and an empty body; IsReusable lets one
 * instance serve all requests.
 */
using System.Web;
using System.Web.SessionState;
using VALRELIO.Runtime.Common;
using VALRELIO.Services.GSqlWraper;
using VALRELIO.Services.FileService.Core.DAL;

namespace VALRELIO.Services.FileService.Core.HttpHandler
{
    public class CommandHandler : IHttpHandler, IRequiresSessionState
    {
        #region IHttpHandler 成员

        public bool IsReusable
        {
            get { return true; }
        }

        private bool ProcessCommand(ref ServerFileInfo fileInfo, ref string ret, ref string err, ref string msg)
        {
            return true;
        }

        public void ProcessRequest(HttpContext context)
        {
            // NoCache sets Cache-Control no-cache, and SetNoStore adds no-store, so neither
            // browsers nor proxies keep the empty reply.
            context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            context.Response.Cache.SetNoStore();

        }
        #endregion
    }
}
