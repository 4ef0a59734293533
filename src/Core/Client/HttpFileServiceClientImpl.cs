/*
 * Talks to the file server's .ashx handlers over HTTP on behalf of the abstract client. Downloads,
 * uploads and MD5 information requests each make two requests. First, GetRandomKeyFromUri fetches
 * a random string from a handler and RandomStrToKey turns it into an algo-prefixed key; then the
 * real request carries that key. Requests come from CreateHttpWebRequest, which copies the current
 * ASP.NET request's cookies onto the file server host, while uploads go through HttpUploadWalker
 * instead. TestToFileService is the static check run before an instance is built, and XML replies
 * are read with a shared XmlSerializerFactory.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Xml.Serialization;
using VALRELIO.Runtime.Common;
using VALRELIO.Services.AccessGate.Api;
using System.IO;
using System.Web;
using VALRELIO.Runtime.Common.Logging;

namespace VALRELIO.Services.FileService.Core.Client
{
    /// <summary>
    /// 文件服务器联通器具体实现类
    /// </summary>
    class HttpFileServiceClientImpl : AbstractFileServiceClient
    {
        /// <summary>
        /// Used only by TestToFileService.
        /// </summary>
        private const string RelativeConnectUrl = "/Services/FileService/connect.ashx";

        /// <summary>
        /// Cookie names that TestToFileService sends.
        /// </summary>
        public const string REQUEST_COOKIE_ServerGUID = "ServerGUID";

        public const string REQUEST_COOKIE_AuthorizeKey = "AuthorizeKey";

        public const string REQUEST_COOKIE_LanguageID = "LanguageID";

        /// <summary>
        /// Reply cookie whose value "1" makes TestToFileService succeed.
        /// </summary>
        private const string FileServerGuidValidatedKey = "FileServerGuidValidated";

        #region 变量定义


        /// <summary>
        /// 默认编码，UTF8
        /// </summary>
        static System.Text.Encoding _defaultEncoding;

        private IpPort _port;

        private Uri _baseUri; //文件服务器Uri

        //XML序列化工厂
        static XmlSerializerFactory _serializerFactory;
        #endregion


        static HttpFileServiceClientImpl()
        {
            _serializerFactory = new System.Xml.Serialization.XmlSerializerFactory();
            _defaultEncoding = System.Text.Encoding.UTF8;
        }
        #region 构造函数
        public HttpFileServiceClientImpl(IpPort port)
        {
            _port = port;
            _baseUri = CreateBaseUri(port);
        }
        #endregion


        /// <summary>
        /// Precedence is port.AbsoluteUri if set, else IpAddress when it parses as an absolute URI,
        /// else http with IpAddress as host and port.Port. For example, a bare host name with port
        /// 8080 gives an http URI on that host and port.
        /// </summary>
        private static Uri CreateBaseUri(IpPort port)
        {
            if (port.AbsoluteUri != null)
            {
                return port.AbsoluteUri;
            }
            else
            {
                //目标文件服务器IP地址
                Uri uri;
                bool test = Uri.TryCreate(port.IpAddress, UriKind.Absolute, out uri);

                if (!test)
                {
                    var builder = new UriBuilder("http", port.IpAddress, port.Port);
                    return builder.Uri;
                }
                else
                {
                    return uri;
                }
            }
        }

        /// <summary>
        /// 创建WebRequest，并自动填充请求头
        /// </summary>
        /// <param name="baseUri"></param>
        /// <param name="relativeUrl"></param>
        /// <returns></returns>
        private static HttpWebRequest CreateHttpWebRequest(Uri baseUri,string relativeUrl)
        {
            Uri fullUri = new Uri(baseUri, relativeUrl);

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(fullUri);


            //设置连接选项 
            httpWebRequest.AllowWriteStreamBuffering = true;//是不是缓冲数据，关系到是不是内存占用 

            // Gzip and deflate replies are decompressed transparently.
            httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate; //客户端支持压缩 
            //模式化客户端浏览器信息 
            httpWebRequest.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.2; zh-CN; rv:1.8.1) Gecko/20061010 Firefox/2.0"; //火狐2.0在国际上占有一定市场 
            httpWebRequest.Accept = "application/x-shockwave-flash,text/xml,application/xml,application/xhtml+xml,text/html;q=0.9,text/plain;q=0.8,image/png,*/*;q=0.5";
            //设置语言格式 
            httpWebRequest.Headers.Add(System.Net.HttpRequestHeader.AcceptLanguage, "zh-cn,zh;q=0.5");
            //设置编码格式 
            httpWebRequest.Headers.Add(System.Net.HttpRequestHeader.AcceptCharset, "UTF-8,*"); //不填的话默认ISO-8859-1 


            // A fresh container per request. It must be non-null because TestToFileService adds
            // cookies to it, and HttpWebResponse.Cookies is filled only when the request has a
            // container.
            CookieContainer cookieContainer = new CookieContainer();

            httpWebRequest.CookieContainer = cookieContainer;

            // Copies every cookie of the current incoming request, re-scoped to the file server's
            // host without its port, so the file server sees the browser's cookies. With no
            // HttpContext, such as on a background thread, none are sent.
            if (HttpContext.Current != null)
            {
                var request = HttpContext.Current.Request;

                var regularCookies = request.Cookies;

                if (regularCookies.Count > 0)
                {
                    var hostDomain = baseUri.Host;

                    foreach (string cookieKey in regularCookies)
                    {
                        var regularCookie = regularCookies[cookieKey];

                        var newCookie = new System.Net.Cookie
                        {
                            Domain =hostDomain,
                            Expires = regularCookie.Expires,
                            HttpOnly = regularCookie.HttpOnly,
                            Name = regularCookie.Name,
                            Path = regularCookie.Path,
                            Secure = regularCookie.Secure,
                            Value = regularCookie.Value

                        };
                        cookieContainer.Add(newCookie);
                    }
                }
            }


            return httpWebRequest;
        }


        /// <summary>
        /// Issues a GET, reads the whole body as UTF-8 and converts it with the 0601 algo code; the
        /// body must hold the "A|B" form that RandomStrToKey expects. WebExceptions from a failing
        /// status are not caught here.
        /// </summary>
        private string GetRandomKeyFromUri(string relativeURI)
        {

            var httpWebRequest = CreateHttpWebRequest(_baseUri, relativeURI);

            //发送到指定的文件服务器上
            string algo = AbstractFileServiceClient.PERMISSION_ALGO_3DES_RANDOM;

            using (var httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
            {
                var streamReader = new StreamReader(httpWebResponse.GetResponseStream(), _defaultEncoding);

                string randomStrLine = streamReader.ReadToEnd();

                return RandomStrToKey(algo,randomStrLine);
            }
        }
        #region 各种执行逻辑代码
        /// <summary>
        /// Host with ":port" only for a non-default port, so "fs:8080" but just "fs" for port 80
        /// over http.
        /// </summary>
        private static string GetHostDomain(Uri baseUri)
        {
            string hostDomain = baseUri.IsDefaultPort ? baseUri.Host : baseUri.Host + ":" + baseUri.Port;

            return hostDomain;

        }
        
        /// <summary>
        /// 测试文件服务器连通性
        /// </summary>
        /// <returns>true，表示连通成功；false,表示连通失败</returns>
        internal static bool TestToFileService(IpPort port)
        {
            bool ret;

            // Only WebException counts as failure; other exceptions, such as an unusable address
            // in CreateBaseUri, propagate to Connect.
            try
            {
                //目标文件服务器IP地址
                var baseUri = CreateBaseUri(port);

                var httpWebRequest = CreateHttpWebRequest(baseUri, RelativeConnectUrl);

                var platID = AccessGateServiceProvider.Instance.PlatId;

                var hostDomain = baseUri.Host;

                // ServerGUID carries the platform id, or "-1" when none is set.
                var cookie_ServerID = new System.Net.Cookie
                {
                    Name = HttpFileServiceClientImpl.REQUEST_COOKIE_ServerGUID,
                    Value = (platID.HasValue ? platID.Value : -1).ToString(),
                    Domain = hostDomain
                };
                httpWebRequest.CookieContainer.Add(cookie_ServerID);


                // Language id comes from the request context when there is one, otherwise from the
                // thread culture's LCID, such as 2052 for zh-CN.
                var langID = VALRELIO.Runtime.Common.Context.DataContextManager.RequestContext != null?VALRELIO.Runtime.Common.Context.DataContextManager.RequestContext.ClientLangID:System.Threading.Thread.CurrentThread.CurrentCulture.LCID;
                httpWebRequest.CookieContainer.Add(new System.Net.Cookie
                {
                    Name = HttpFileServiceClientImpl.REQUEST_COOKIE_LanguageID,
                    Value = langID.ToString(),
                    Domain = hostDomain
                });

                // A new GUID per test, as 32 hex digits without hyphens.
                httpWebRequest.CookieContainer.Add(new System.Net.Cookie
                {
                    Name = HttpFileServiceClientImpl.REQUEST_COOKIE_AuthorizeKey,
                    Value = Guid.NewGuid().ToString("N"),
                    Domain = hostDomain
                });




                using (var httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    var streamReader = new StreamReader(httpWebResponse.GetResponseStream(), _defaultEncoding);
                    // The body is read and discarded; only the reply cookie decides the result.
                    streamReader.ReadToEnd();
                
                
                    var cookies = httpWebResponse.Cookies;

                    var fileServerGuidValidatedCookie = cookies[HttpFileServiceClientImpl.FileServerGuidValidatedKey];

                    ret = (fileServerGuidValidatedCookie != null && fileServerGuidValidatedCookie.Value == "1");
                }
            }
            catch (System.Net.WebException)
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// For fileId 42 the key request is
        /// "/Services/FileService/urlDownload.ashx?act=13&amp;algo=0601&amp;FileID=42"; the
        /// returned key then has '+' swapped for '.' before GetDownloadUrl URL-encodes it.
        /// </summary>
        protected override string GetDownloadRandomKey(long fileId)
        {
            string ret = GetRandomKeyFromUri(RelativeDownloadUrl
                + "?act=" + Act_UrlDownload_GetRndStr + "&algo=" + AbstractFileServiceClient.PERMISSION_ALGO_3DES_RANDOM + "&FileID=" + fileId);

            ret = MyStdBase64ToUrlBase64(ret);
            return ret;
        }

        /// <summary>
        /// Builds the URL through GetDownloadUrl, so each call fetches a fresh key first, and with
        /// DeleteAfterDownload set it sends del=1 and EditGuid. The caller owns the returned
        /// stream, and disposing it is what closes the response.
        /// </summary>
        protected override Stream DownloadFile(DownloadFileParameterInfo parameterInfo)
        {
            //目标文件服务器IP地址
            string relativeUrl = GetDownloadUrl(parameterInfo);



            var httpWebRequest = CreateHttpWebRequest(_baseUri, relativeUrl);

            var httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();


            var stream = httpWebResponse.GetResponseStream();

            return stream;
        }

        /// <summary>
        /// Returns -1 when the target already exists (nothing is requested), 0 when the file exists
        /// after copying, -2 when it does not, and -3 after logging any exception; the target
        /// directory is created when missing.
        /// </summary>
        protected override int DownloadFile(DownloadFileParameterInfo parameterInfo, string saveToFileName)
        {
            IGTPLog logger = VALRELIOLogManager.GetLogger(typeof(HttpFileServiceClientImpl));

            int ret;

            try
            {
                logger.WriteTraceLog(LogLevel.Info, "HttpFileServiceClientImpl DownloadFile, FileID=" + parameterInfo.Id.ToString() + ", saveToFileName="+saveToFileName);

                //文件已经存在，无法下载
                if (System.IO.File.Exists(saveToFileName))
                {
                    ret = -1;
                }
                else
                {
                    using (var stream = DownloadFile(parameterInfo))
                    {
                        string saveToDirectory;

                        saveToDirectory = new System.IO.FileInfo(saveToFileName).DirectoryName;

                        if (!System.IO.Directory.Exists(saveToDirectory))
                        {
                            System.IO.Directory.CreateDirectory(saveToDirectory);
                        }

                        // File.Create runs before the copy, so a failure mid-copy leaves a partial
                        // file and returns -3, and a later call for the same path returns -1.
                        using (var fileStream = System.IO.File.Create(saveToFileName))
                        {
                            stream.CopyTo(fileStream);
                        }
                    }

                    if (System.IO.File.Exists(saveToFileName))
                    {
                        ret = 0;
                    }
                    else
                    {
                        ret = -2;
                    }
                }
            }
            catch (Exception e)
            {
                logger.WriteExceptionLog (e, "HttpFileServiceClientImpl DownloadFile Exception, FileID=" + parameterInfo.Id.ToString() + ", saveToFileName=" + saveToFileName);

                ret = -3;
            }
            return ret;
        }

        /// <summary>
        /// Without the MD5 flag this uses the base FileManager lookup and sends nothing. Otherwise
        /// it reads the view GUID locally, fetches a key with act=17, then requests act=2 and
        /// parses the reply through GetFileInfoResult.ReadXml. Any exception, including the
        /// missing-GUID one thrown below, becomes a result with IsSuccess false, the exception
        /// message, ErrorCode 0 and Data null.
        /// </summary>
        protected override GetFileInfoResult GetFileInformation(GetFileInfoParameterInfo parameterInfo)
        {
            if (!parameterInfo.GetTheDiskFileMD5)
            {
                return base.GetFileInformation(parameterInfo);

            }


            try
            {
                //变量初始化
                string getInfoRelativeUrl = RelativeGetInfoUrl;

                //首先得到文件访问校验码
                string viewGuid = FileManager.GetFileViewGUID(parameterInfo.Id);
                if (string.IsNullOrEmpty(viewGuid))
                {
                    throw new VALRELIOFileServiceClientException(VALRELIOFileServiceClientErrorCode.FILE_ID_NOT_EXIST);
                }



                //得到Key，并编码到URL中
                string itemKeyUrl = getInfoRelativeUrl + "?act=" + Act_GetPlatFileInfo_GetRndStr + "&FileID=" + parameterInfo.Id + "&algo="
                                    + AbstractFileServiceClient.PERMISSION_ALGO_3DES_RANDOM;


                string rndKey = GetRandomKeyFromUri(itemKeyUrl);
                // Only '+' is swapped for '.'; the key then goes into the query string as it is.
                rndKey = AbstractFileServiceClient.MyStdBase64ToUrlBase64(rndKey);

                // GetMD5 is always "1" here, since the flag was checked above. For Id 42 and view
                // GUID g this gives
                // "/Services/FileService/information.ashx?act=2&FileID=42&ViewGuid=g&GetMD5=1&Key="
                // followed by the key.
                string relativeUrl = string.Format("{0}?act={1}&FileID={2}&ViewGuid={3}&GetMD5={4}&Key={5}",
                    getInfoRelativeUrl, Act_GetPlatFileInfo, parameterInfo.Id, viewGuid, parameterInfo.GetTheDiskFileMD5 ? "1" : string.Empty, rndKey);

                var httpWebRequest = CreateHttpWebRequest(_baseUri, relativeUrl);
                using (var httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    var streamReader = new StreamReader(httpWebResponse.GetResponseStream(), _defaultEncoding);

                    XmlSerializer serializer = _serializerFactory.CreateSerializer(typeof(GetFileInfoResult));

                    GetFileInfoResult ret = (GetFileInfoResult)serializer.Deserialize(streamReader);

                    return ret;
                }
            }
            catch (Exception ex)
            {
                return new GetFileInfoResult()
                {
                    IsSuccess = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Fetches a key with act=12, then posts a multipart form with these fields: act=11, the
        /// key unchanged, AppNamespace, the extend attribute and the description (null becomes
        /// empty), and Active "1". It adds one file part and deserializes the reply as
        /// UploadResult; exceptions are not caught here.
        /// </summary>
        protected override UploadResult UploadFile(UploadFileParameterInfo parameterInfo)
        {
            //通过UrlKey返回的文件传输校验码
            string key = GetRandomKeyFromUri(RelativeUploadUrl
               + "?act="+ Act_PrepareBrowserUpload + "&algo=" + AbstractFileServiceClient.PERMISSION_ALGO_3DES_RANDOM);

            // The walker builds its own request, so the browser cookies that CreateHttpWebRequest
            // copies are not sent with the upload.
            var walker = new HttpUploadWalker(new Uri(_baseUri, RelativeUploadUrl));

            walker.Form.Add("act", Act_BrowserUpload);

            walker.Form.Add("key", key);

            walker.Form.Add("AppNamespace", parameterInfo.AppNamespace);

            //扩展属性
            walker.Form.Add("FileExtendAttribute", parameterInfo.FileExtentAttribute ?? string.Empty);

            //文件描述
            walker.Form.Add("FileDesc", parameterInfo.FileDesc ?? string.Empty);

            //激活文件
            walker.Form.Add("Active", "1");


            // Bytes come from parameterInfo.Stream when it is non-null, otherwise from the disk
            // file at FileName.
            walker.Files.Add(new HttpFile(parameterInfo.FieldName, parameterInfo.FileName,parameterInfo.Stream));


            // Form fields are present, so the walker sends POST.
            using (HttpWebResponse response = walker.GetResponse())
            {
                StreamReader streamReader = new StreamReader(response.GetResponseStream(), _defaultEncoding);



                XmlSerializer serializer = _serializerFactory.CreateSerializer(typeof(UploadResult));

                UploadResult ret = (UploadResult)serializer.Deserialize(streamReader);

                return ret;
            }
        }




        #endregion



    }
}
