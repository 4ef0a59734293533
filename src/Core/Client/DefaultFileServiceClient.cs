/*
 * Chooses an inner client when Connect runs: a LocalFileServiceClientImpl in local mode, or an
 * HttpFileServiceClientImpl once a connectivity test passes. Every interface call is forwarded to
 * that inner client. Connect must run before any call, either directly or through the two-argument
 * constructor, because the parameterless constructor leaves the inner client null. Download URLs
 * from the inner client are relative and are made absolute here.
 */
using System;
using System.IO;
using VALRELIO.Runtime.Common;
using VALRELIO.Runtime.Common.Logging;
using VALRELIO.Services.FileService.Core.Client.Impl;
using System.Net;
using System.Net.Sockets;
using VALRELIO.Services.AccessGate.Api;

namespace VALRELIO.Services.FileService.Core.Client
{
  


    public class DefaultFileServiceClient : IAdvanceFileServiceClient
    {
        #region 变量定义

        private static IGTPLog logger = VALRELIOLogManager.GetLogger<DefaultFileServiceClient>();

        #region 字段

        /// <summary>
        /// 私有字段：是否本地模式
        /// </summary>
        private bool _isLocalMode = false;

        //文件服务器联通器
        private IAdvanceFileServiceClient _innerClient = null;

        private Uri _fileServiceRootUri;


        #region 本地主机名字段

        private static string _localHostName;
        #endregion
        #endregion


        #endregion

        #region Static Construct Method

        /// <summary>
        /// Resolves the "localhost" host name once for the type; a DNS failure here surfaces as a
        /// TypeInitializationException on first use of the class.
        /// </summary>
        static DefaultFileServiceClient()
        {
            _localHostName = Dns.GetHostEntry("localhost").HostName;
        }

        #endregion

        #region 属性

        /// <summary>
        /// 获取当前是否是本地模式
        /// </summary>
        public bool IsLocalMode
        {
            get
            {
                return this._isLocalMode;
            }
        }
        #endregion


        #region Ctor
        public DefaultFileServiceClient()
        {
        }

        public DefaultFileServiceClient(IpPort port, bool isLocal)
        {
            this.Connect(port, isLocal);

        }

        #endregion

        /// <summary>
        /// The mode flag and root Uri are assigned before the connectivity test, so when the test
        /// throws they already hold the new values while the inner client keeps its previous one.
        /// </summary>
        public void Connect(IpPort port, bool isLocal)
        {

            _isLocalMode = isLocal;
      
            _fileServiceRootUri = port.AbsoluteUri;

            if (!IsLocalMode)
            {
                bool ret = HttpFileServiceClientImpl.TestToFileService(port);
                if (!ret)
                {
                    throw new VALRELIOFileServiceClientException(VALRELIOFileServiceClientErrorCode.NOT_FOUND_ALIVE_FILE_SERVICE, port);
                }
                _innerClient = new HttpFileServiceClientImpl(port);
                
            }
            else
            {
                _innerClient= new LocalFileServiceClientImpl();

            }
        }

        #region 实现IFileServiceClient接口

        /// <summary>
        /// Local mode prefixes the scheme, host and port of the current HTTP request, dropping its
        /// path and query, so it needs a current request. Remote mode resolves against the root
        /// Uri; since the relative URL starts with '/', any path on the root is replaced and only
        /// its scheme, host and port are kept.
        /// </summary>
        string IFileServiceClient.GetDownloadUrl(DownloadFileParameterInfo parameterInfo)
        {
            string relativeUrl = _innerClient.GetDownloadUrl(parameterInfo);

            if (IsLocalMode)
            {
                var uri= System.Web.HttpContext.Current.Request.Url;

                return uri.GetLeftPart(UriPartial.Authority) + relativeUrl;
            }
            else
            {
                return new Uri(_fileServiceRootUri, relativeUrl).AbsoluteUri;
            }

        }

        UploadResult IFileServiceClient.UploadFile(UploadFileParameterInfo parameterInfo)
        {
            return _innerClient.UploadFile(parameterInfo);
        }
        #endregion

        #region IAdvanceFileServiceClient Members

        Stream IAdvanceFileServiceClient.DownloadFile(DownloadFileParameterInfo parameterInfo)
        {
            return _innerClient.DownloadFile(parameterInfo);
        }

        int IAdvanceFileServiceClient.DownloadFile(DownloadFileParameterInfo parameterInfo, string saveToFileName)
        {
            return _innerClient.DownloadFile(parameterInfo,saveToFileName);
        }

        GetFileInfoResult IFileServiceClient.GetFileInformation(GetFileInfoParameterInfo parameterInfo)
        {
            return _innerClient.GetFileInformation(parameterInfo);
        }


        #endregion
    }
}
