/*
 * Sends a form, with optional file parts, through one HttpWebRequest. Callers fill Form and Files,
 * then GetResponse sends GET when there is no data, a multipart/form-data body when any file is
 * present, or a URL-encoded body for fields only. The multipart writer queues one delegate per
 * part and sums their byte counts first, so ContentLength is set before the request stream opens.
 * Cookies from replies collect in one container, and Referer becomes the last response URI.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

namespace VALRELIO.Services.FileService.Core.Client
{
    /// <summary>
    /// 以表单方式提交数据及文件
    /// </summary>
    public class HttpUploadWalker
    {
        #region 字段

        private HttpWebRequest httpRequest;

        private CookieContainer cookieContainer;

        private string referer;

        private NameValueCollection form;

        private List<HttpFile> files;

        #endregion

        #region 属性

        public Uri RequestUri
        {
            get { return httpRequest.RequestUri; }
            // Setting the Uri replaces the whole request object; GetResponse sets the headers
            // again on whichever request is current.
            set { httpRequest = (HttpWebRequest)WebRequest.Create(value); }
        }

        /// <summary>
        /// 表单字段
        /// </summary>
        public NameValueCollection Form
        {
            // GetResponse checks the backing field, so reading Form without adding fields does not
            // turn the request into a POST.
            get
            {
                if (form == null)
                {
                    form = new NameValueCollection();
                }
                return form;
            }
        }

        /// <summary>
        /// 要上传的文件
        /// </summary>
        public List<HttpFile> Files
        {
            get
            {
                if (files == null)
                {
                    files = new List<HttpFile>();
                }
                return files;
            }
        }

        #endregion

        #region 构造函数
        public HttpUploadWalker(Uri uri)
        {
            RequestUri = uri;
            cookieContainer = new CookieContainer();
            referer = "http://www.vendor.example";
        }
        #endregion

        /// <summary>
        /// One form field and no files gives POST with a URL-encoded body; no fields and no files
        /// give GET.
        /// </summary>
        public HttpWebResponse GetResponse()
        {
            bool hasData = (form != null && form.Count > 0) || (files != null && files.Count > 0);

            return GetResponse(hasData ? "POST" : "GET");
        }

        public HttpWebResponse GetResponse(string method)
        {
            httpRequest.CookieContainer = cookieContainer;
            httpRequest.Referer = referer;
            httpRequest.Accept = "*/*";
            httpRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.2; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
            httpRequest.Method = method;

            // A body is written only for the exact string "POST"; when files exist, the form
            // fields go in as multipart parts too.
            if (method == "POST")
            {
                if (files != null && files.Count > 0)
                {
                    WriteMultipartBody();
                }
                else if (form != null && form.Count > 0)
                {
                    WriteFormBody();
                }
            }

            HttpWebResponse response = (HttpWebResponse)httpRequest.GetResponse();

            // ResponseUri reflects redirects, so the next request's Referer is the final address.
            referer = response.ResponseUri.AbsoluteUri;

            return response;
        }

        #region 请求体

        /// <summary>
        /// 以multipart/form-data方式写入表单及文件
        /// </summary>
        private void WriteMultipartBody()
        {
            string boundary = Guid.NewGuid().ToString().Replace("-", string.Empty);
            const string newLine = "\r\n";

            // One shared "--boundary\r\n" array starts every part; the GUID boundary is 32 hex
            // digits, so the array is 36 bytes.
            byte[] beginBoundary = Encoding.ASCII.GetBytes("--" + boundary + newLine);
            httpRequest.ContentType = "multipart/form-data; boundary=" + boundary;

            long contentLength = 0;
            Queue<Action<Stream>> writers = new Queue<Action<Stream>>();

            if (form != null)
            {
                for (int i = 0; i < form.Count; i++)
                {
                    // Field text and values go out as UTF-8, and names are not escaped. For act =
                    // "11" the text is 50 bytes, so together with the boundary line that part adds
                    // 86 to contentLength.
                    string fieldText = string.Format("Content-Disposition: form-data; name=\"{0}\"\r\n\r\n", form.GetKey(i))
                        + string.Format("{0}\r\n", form.Get(i));

                    byte[] fieldBytes = Encoding.UTF8.GetBytes(fieldText);

                    contentLength += beginBoundary.LongLength + fieldBytes.LongLength;

                    writers.Enqueue(stream =>
                    {
                        stream.Write(beginBoundary, 0, beginBoundary.Length);
                        stream.Write(fieldBytes, 0, fieldBytes.Length);
                    });
                }
            }

            byte[] endOfFile = Encoding.ASCII.GetBytes(newLine);

            foreach (HttpFile file in files)
            {
                // A per-iteration copy, so each queued delegate captures its own file.
                HttpFile currentFile = file;

                // Only the last path segment of FileName is sent as filename, always with the
                // octet-stream content type.
                string headerText = string.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n",
                    currentFile.FieldName, Path.GetFileName(currentFile.FileName))
                    + "Content-Type: application/octet-stream\r\n\r\n";

                byte[] headerBytes = Encoding.UTF8.GetBytes(headerText);

                // Relies on HttpFile.ContentLength matching what WriteTo writes; a mismatch makes
                // the request fail.
                contentLength += beginBoundary.LongLength + headerBytes.LongLength + currentFile.ContentLength + endOfFile.LongLength;

                writers.Enqueue(stream =>
                {
                    stream.Write(beginBoundary, 0, beginBoundary.Length);
                    stream.Write(headerBytes, 0, headerBytes.Length);
                    currentFile.WriteTo(stream);
                    stream.Write(endOfFile, 0, endOfFile.Length);
                });
            }

            // The closing "--boundary--\r\n" adds 38 bytes.
            byte[] endBoundary = Encoding.ASCII.GetBytes("--" + boundary + "--" + newLine);
            contentLength += endBoundary.LongLength;
            writers.Enqueue(stream => stream.Write(endBoundary, 0, endBoundary.Length));

            // Set before GetRequestStream, since the length can't change once the stream is open.
            httpRequest.ContentLength = contentLength;

            using (Stream requestStream = httpRequest.GetRequestStream())
            {
                // Writers run in queue order: fields, then files, then the closing boundary.
                while (writers.Count > 0)
                {
                    writers.Dequeue()(requestStream);
                }
            }
        }

        /// <summary>
        /// 以application/x-www-form-urlencoded方式写入表单
        /// </summary>
        private void WriteFormBody()
        {
            // Pairs are URL-encoded and joined with '&', so act "11" and key "a b" give
            // "act=11&key=a+b"; the length is the UTF-8 byte count.
            httpRequest.ContentType = "application/x-www-form-urlencoded";

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < form.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append("&");
                }
                sb.Append(System.Web.HttpUtility.UrlEncode(form.GetKey(i))).Append("=").Append(System.Web.HttpUtility.UrlEncode(form.Get(i)));
            }

            byte[] data = Encoding.UTF8.GetBytes(sb.ToString());

            httpRequest.ContentLength = data.LongLength;

            using (Stream requestStream = httpRequest.GetRequestStream())
            {
                requestStream.Write(data, 0, data.Length);
            }
        }

        #endregion
    }
}
