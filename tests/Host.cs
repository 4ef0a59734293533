using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using VALRELIO.Runtime.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VALRELIO.Services.FileService.Tests
{
    /// <summary>Requests to the host that ./run.sh starts, and the client side of the upload protocol.</summary>
    internal static class Host
    {
        public const string Root = "http://127.0.0.1:8080/";
        public const string PlatId = "1001";

        /// <summary>
        /// Cookies are off, so a cookie reaches the server only when a test passes one in `Get`.
        /// Redirects are not followed, so tests see the 3xx answer and its headers.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false })
        {
            BaseAddress = new Uri(Root + "Services/FileService/")
        };

        public static HttpResponseMessage Get(string url, string cookie = null, long? rangeFrom = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (cookie != null) request.Headers.Add("Cookie", cookie);
            // `RangeHeaderValue(rangeFrom, null)` sends an open-ended range such as `bytes=100-`,
            // which asks for everything from that offset to the end.
            if (rangeFrom != null) request.Headers.Range = new RangeHeaderValue(rangeFrom, null);
            return Client.SendAsync(request).Result;
        }

        public static string Text(string url)
        {
            return Get(url).Content.ReadAsStringAsync().Result;
        }

        public static byte[] Bytes(string url)
        {
            return Get(url).Content.ReadAsByteArrayAsync().Result;
        }

        public static HttpResponseMessage Post(string url, IDictionary<string, string> fields, string fileName = null, byte[] file = null)
        {
            var content = new MultipartFormDataContent();
            foreach (var field in fields)
                content.Add(new StringContent(field.Value), "\"" + field.Key + "\"");
            if (file != null)
                content.Add(new ByteArrayContent(file), "\"file\"", "\"" + fileName + "\"");
            return Client.PostAsync(url, content).Result;
        }

        /// <summary>The root element of an XML answer; Attr reads the root's attributes, then its data element's.</summary>
        public static XElement Xml(HttpResponseMessage response)
        {
            return XElement.Parse(response.Content.ReadAsStringAsync().Result);
        }

        public static string Attr(this XElement root, string name)
        {
            XElement data = root.Element("data");
            // A root attribute wins over a `data` attribute of the same name. The result is null
            // only when both are absent.
            return (string)root.Attribute(name) ?? (data == null ? null : (string)data.Attribute(name));
        }

        public static XElement BrowserUpload(string fileName, byte[] content, IDictionary<string, string> fields = null)
        {
            // The initializer runs after the copy, so caller fields named `act` or `key` are
            // overwritten.
            var all = new Dictionary<string, string>(fields ?? new Dictionary<string, string>())
            {
                ["act"] = "11",
                ["key"] = "0600" + Text("browserUpload.ashx?act=12&algo=0600")
            };
            XElement answer = Xml(Post("browserUpload.ashx", all, fileName, content));
            // Any `Ret` other than "1" fails the calling test right here.
            Assert.Equal("1", answer.Attr("Ret"));
            return answer;
        }

        public static string UrlDownloadKey(string fileId)
        {
            return Text("urlDownload.ashx?act=9&FileID=" + fileId);
        }

        public static string InfoKey(string fileId)
        {
            return "0600" + Text("information.ashx?act=17&algo=0600&FileID=" + fileId);
        }

        public static byte[] NewDesKey()
        {
            var key = new byte[32];
            // Each call yields a fresh random 32-byte key.
            RSA.RandomBytes(key);
            return key;
        }

        /// <summary>upload.ashx form fields as the installed client sends them: RSA3DES, the 3DES key for the server.</summary>
        public static Dictionary<string, string> EncryptedUploadFields(byte[] desKey, IDictionary<string, string> plain, IDictionary<string, string> encrypted)
        {
            // Copying `plain` keeps the caller's dictionary unchanged. The server's public key
            // wraps `desKey` so that only the server can recover it.
            var fields = new Dictionary<string, string>(plain)
            {
                ["FormDataEncryptAlgorithm"] = "RSA3DES",
                ["FormDataEncryptKey"] = RSA.RSAEncryptByteArray(desKey, StringEncryptor.ServerPub)
            };
            foreach (var field in encrypted)
                fields[field.Key] = RSA.Encrypt_3DES(field.Value, ref desKey, false);
            return fields;
        }

        /// <summary>Decrypts an attribute of an answer encrypted for the client (FormDataEncryptKey under the client's key).</summary>
        public static string Decrypt(XElement answer, string name)
        {
            // The reverse of `EncryptedUploadFields`: the client's private key unwraps the 3DES
            // key, then that key decrypts the named attribute.
            byte[] desKey = RSA.RSADecryptByteArray(answer.Attr("FormDataEncryptKey"), StringEncryptor.ClientPri);
            return RSA.Decrypt_3DES(answer.Attr(name), desKey);
        }

        /// <summary>The MD5 in the server's form: 32 upper-case hex digits.</summary>
        public static string Md5Hex(byte[] content)
        {
            // `BitConverter.ToString` gives upper-case pairs joined by dashes, for example bytes
            // D4 1D become "D4-1D". Dropping the dashes leaves "D41D".
            return BitConverter.ToString(System.Security.Cryptography.MD5.Create().ComputeHash(content)).Replace("-", "");
        }

        public static byte[] Utf8(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        public static string Header(HttpResponseMessage response, string name)
        {
            IEnumerable<string> values;
            // Headers such as Content-Type and Content-Range live on the content, not on the
            // response, so both collections are searched. Multiple values are joined with "; ".
            if (response.Headers.TryGetValues(name, out values) || response.Content.Headers.TryGetValues(name, out values))
                return string.Join("; ", values);
            return null;
        }
    }
}
