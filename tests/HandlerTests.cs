/*
 * Drives the file service's .ashx handlers over HTTP against the running host. The Host helpers,
 * imported with using static, send GETs and multipart POSTs, parse XML replies, decrypt reply
 * fields and make the keys the handlers check. Most tests first upload a file through
 * BrowserUpload or upload.ashx and pass the FileID, ViewGuid and EditGuid from that reply into
 * later calls. Replies carry Ret, which is 0 when a request is refused, often with an Err code
 * saying why, and non-zero on success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using Xunit;
using static VALRELIO.Services.FileService.Tests.Host;

namespace VALRELIO.Services.FileService.Tests
{
    /// <summary>The handlers as HTTP requests to the running host.</summary>
    public class HandlerTests
    {
        /// <summary>
        /// Turns name and value pairs into form fields, so Fields("act", "4", "FileID", "12") gives
        /// act=4 and FileID=12. A repeated name keeps its last value, and an odd number of
        /// arguments throws on the unpaired last name.
        /// </summary>
        private static Dictionary<string, string> Fields(params string[] pairs)
        {
            var fields = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2)
                fields[pairs[i]] = pairs[i + 1];
            return fields;
        }

        [Fact]
        public void ConnectValidatesTheServerGuidCookie()
        {
            // The cookie's ServerGUID equals this host's PlatId, so the reply sets
            // FileServerGuidValidated=1 along with ClientRequestUrl.
            var valid = Get("connect.ashx", "ServerGUID=" + PlatId + "; AuthorizeKey=k; LanguageID=2052");
            Assert.Equal("VALRELIO FileService 6.0", valid.Content.ReadAsStringAsync().Result);
            Assert.Contains("FileServerGuidValidated=1", Header(valid, "Set-Cookie"));
            Assert.Contains("ClientRequestUrl=", Header(valid, "Set-Cookie"));

            // Any other ServerGUID, here 7, is answered with FileServerGuidValidated=0.
            var otherServer = Get("connect.ashx", "ServerGUID=7; AuthorizeKey=k; LanguageID=2052");
            Assert.Contains("FileServerGuidValidated=0", Header(otherServer, "Set-Cookie"));

            // Without a LanguageID cookie the body is empty instead of the greeting.
            var noLanguage = Get("connect.ashx", "ServerGUID=" + PlatId + "; AuthorizeKey=k");
            Assert.Equal(string.Empty, noLanguage.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void ChunkedUploadDecryptsTheFormAppendsPartsAndResumes()
        {
            // A fresh 3DES key is made for this upload. OrigName and FileDesc go in the second
            // group of fields.
            byte[] desKey = NewDesKey();
            // The first part (act 1) declares FileSize 10 and sends AAAAA. The reply's ViewGuid
            // and OrigName must be read through Decrypt.
            var first = Xml(Post("upload.ashx", EncryptedUploadFields(desKey,
                Fields("act", "1", "FileSize", "10", "OrigFileSize", "10", "AppNamespace", "TestApp", "Active", "1"),
                Fields("OrigName", "parts.txt", "FileDesc", "in parts")), "parts.txt", Utf8("AAAAA")));
            Assert.Equal("1", first.Attr("Ret"));
            string fileId = first.Attr("FileID");
            string viewGuid = Decrypt(first, "ViewGuid");
            Assert.Equal("parts.txt", Decrypt(first, "OrigName"));

            // An act 4 part with no position is appended, so BBBBX lands at bytes 5 to 9, giving
            // AAAAABBBBX.
            Assert.Equal("1", Xml(Post("upload.ashx", Fields("act", "4", "FileID", fileId), "parts.txt", Utf8("BBBBX"))).Attr("Ret"));
            // PartPosition 9 writes Y over byte 9, so the ten bytes become AAAAABBBBY. Finished
            // ends the upload, and FileHash h1 is stored with it.
            var last = Xml(Post("upload.ashx", Fields("act", "4", "FileID", fileId, "PartPosition", "9", "Finished", "1", "FileHash", "h1"), "parts.txt", Utf8("Y")));
            Assert.Equal("1", last.Attr("Ret"));

            // The download needs the view GUID and a key made for this file id. Its
            // Content-Disposition carries the original name.
            var download = Get("urlDownload.ashx?FileID=" + fileId + "&viewGUID=" + viewGuid + "&key=" + UrlDownloadKey(fileId));
            Assert.Equal("AAAAABBBBY", download.Content.ReadAsStringAsync().Result);
            Assert.Contains("parts.txt", Header(download, "Content-Disposition"));
            // act 2 with a key answers in plain text, showing the hash from the last part and the
            // description from the first.
            var info = Xml(Get("information.ashx?act=2&FileID=" + fileId + "&ViewGuid=" + viewGuid + "&key=" + InfoKey(fileId)));
            Assert.Equal("h1", info.Attr("FileHash"));
            Assert.Equal("in parts", info.Attr("FileDesc"));
        }

        [Fact]
        public void UploadRefusesPlainFormsAndPathsThatLeaveTheTempFolder()
        {
            // A form that sends OrigName in the clear is refused with Ret 0 and a message asking
            // for encryption.
            var plain = Xml(Post("upload.ashx", Fields("act", "1", "OrigName", "x.txt", "FileSize", "1"), "x.txt", Utf8("x")));
            Assert.Equal("0", plain.Attr("Ret"));
            Assert.Contains("must be encrypted", plain.Attr("Msg"));

            // Both paths climb above the temp folder: "../outside" directly, and "a/../../outside"
            // by going into a, back out, then one level more. Each is refused with FileID -1.
            foreach (var path in new[] { "../outside", "a/../../outside" })
            {
                var escape = Xml(Post("upload.ashx", EncryptedUploadFields(NewDesKey(),
                    Fields("act", "1", "FileSize", "1", "IsUploadTemp", "1", "UploadTempSavePath", path, "UploadTempSaveName", "x.txt"),
                    Fields("OrigName", "x.txt")), "x.txt", Utf8("x")));
                Assert.Equal("0", escape.Attr("Ret"));
                Assert.Equal("-1", escape.Attr("FileID"));
            }
        }

        [Fact]
        public void TempUploadComesBackThroughDownloadTemp()
        {
            // A unique folder name keeps runs apart. FileSize 9 is "head-" (5 bytes) plus "tail"
            // (4).
            string folder = "t" + Guid.NewGuid().ToString("N");
            var first = Xml(Post("upload.ashx", EncryptedUploadFields(NewDesKey(),
                Fields("act", "1", "FileSize", "9", "IsUploadTemp", "1", "UploadTempSavePath", folder, "UploadTempSaveName", "temp.txt"),
                Fields("OrigName", "temp.txt")), "temp.txt", Utf8("head-")));
            Assert.Equal("1", first.Attr("Ret"));

            // a later part of a temp upload arrives encrypted with UploadTempEncryptKey
            byte[] tail = Utf8("tail");
            // BufferEncryptor with 777 and 0 encrypts the four bytes in place through the ref
            // argument, and the same 777 goes in the form below.
            new BufferEncryptor(777, 0).EncryptBuffer(ref tail, tail.Length);
            var next = Xml(Post("upload.ashx", Fields("act", "4", "FileID", first.Attr("FileID"), "UploadTempEncryptKey", "777", "Finished", "1"), "temp.txt", tail));
            Assert.Equal("1", next.Attr("Ret"));

            string query = "downloadTemp.ashx?PathAtServer=" + folder + "&FileNameAtServer=temp.txt";
            // A made-up key gives 404.
            Assert.Equal(HttpStatusCode.NotFound, Get(query + "&key=0600nothing").StatusCode);
            // act 15 returns the key for this path and name, and that key then downloads
            // head-tail. For a name that does not exist, act 15 answers "file not exists".
            string key = Text(query + "&act=15");
            Assert.Equal("head-tail", Text(query + "&key=" + key));
            Assert.Equal("file not exists", Text("downloadTemp.ashx?PathAtServer=" + folder + "&FileNameAtServer=other.txt&act=15"));
        }

        [Fact]
        public void InformationAnswersEncryptedOrWithAKeyPlainPreparesUploadsAndCopies()
        {
            byte[] content = Utf8("information please");
            // BrowserUpload replies in plain attributes, so FileID and ViewGuid need no decrypting
            // here.
            var uploaded = BrowserUpload("info.txt", content);
            string fileId = uploaded.Attr("FileID"), viewGuid = uploaded.Attr("ViewGuid");

            // Without a key, act 2 answers Ret 2 with fields encrypted under the RSA3DES form
            // algorithm, so OrigName must be decrypted.
            var encrypted = Xml(Get("information.ashx?act=2&FileID=" + fileId + "&ViewGuid=" + viewGuid));
            Assert.Equal("2", encrypted.Attr("Ret"));
            Assert.Equal("RSA3DES", encrypted.Attr("FormDataEncryptAlgorithm"));
            Assert.Equal("info.txt", Decrypt(encrypted, "OrigName"));

            // With the key from InfoKey the same request answers in plain text, and GetMD5=1 adds
            // the MD5 of the stored bytes.
            var plain = Xml(Get("information.ashx?act=2&GetMD5=1&FileID=" + fileId + "&ViewGuid=" + viewGuid + "&key=" + InfoKey(fileId)));
            Assert.Equal("info.txt", plain.Attr("OrigName"));
            Assert.Equal(Md5Hex(content), plain.Attr("ServerFileMD5"));

            // act 10 prepares an upload. It answers Ret 10, the file encryption to use (6001) and
            // an encrypted ServerFileNameID above 0.
            var prepared = Xml(Get("information.ashx?act=10&OrigName=next.txt"));
            Assert.Equal("10", prepared.Attr("Ret"));
            Assert.Equal("6001", prepared.Attr("FileEncrypt"));
            Assert.True(long.Parse(Decrypt(prepared, "ServerFileNameID")) > 0);

            // act 16 copies the file with a new description. The copy gets another FileID and an
            // encrypted ViewGuid, and it downloads the same bytes.
            var copy = Xml(Get("information.ashx?act=16&FileID=" + fileId + "&ViewGuid=" + viewGuid + "&NewDesc=copied"));
            Assert.Equal("16", copy.Attr("Ret"));
            string copyId = copy.Attr("FileID"), copyView = Decrypt(copy, "ViewGuid");
            Assert.NotEqual(fileId, copyId);
            Assert.Equal(content, Bytes("urlDownload.ashx?FileID=" + copyId + "&viewGUID=" + copyView + "&key=" + UrlDownloadKey(copyId)));

            // The copy is refused with Ret 0 when the view GUID is wrong.
            var refused = Xml(Get("information.ashx?act=16&FileID=" + fileId + "&ViewGuid=wrong"));
            Assert.Equal("0", refused.Attr("Ret"));
        }

        [Fact]
        public void InformationRefusesWrongViewGuidUnfinishedAndDeletedFiles()
        {
            var uploaded = BrowserUpload("refuse.txt", Utf8("r"));
            string fileId = uploaded.Attr("FileID");
            // A wrong view GUID gives Ret 0 with FileID -1, FileSize 0 and an empty OrigName, so
            // nothing of the file comes back.
            var wrongView = Xml(Get("information.ashx?act=2&FileID=" + fileId + "&ViewGuid=wrong"));
            Assert.Equal("0", wrongView.Attr("Ret"));
            Assert.Equal("-1", wrongView.Attr("FileID"));
            Assert.Equal("0", wrongView.Attr("FileSize"));
            Assert.Equal("", wrongView.Attr("OrigName"));

            // FileSize 2 is declared but only one byte is sent and Finished is not set, so act 2
            // refuses the file with Err 2.
            var unfinished = Xml(Post("upload.ashx", EncryptedUploadFields(NewDesKey(), Fields("act", "1", "FileSize", "2"), Fields("OrigName", "u.txt")), "u.txt", Utf8("u")));
            var unfinishedInfo = Xml(Get("information.ashx?act=2&FileID=" + unfinished.Attr("FileID") + "&ViewGuid=" + Decrypt(unfinished, "ViewGuid")));
            Assert.Equal("0", unfinishedInfo.Attr("Ret"));
            Assert.Equal("2", unfinishedInfo.Attr("Err"));

            // After a delete with the right edit GUID, the same request is refused with Err 1.
            Xml(Post("delete.ashx", Fields("act", "3", "FileID", fileId, "EditGuid", uploaded.Attr("EditGuid"))));
            var deleted = Xml(Get("information.ashx?act=2&FileID=" + fileId + "&ViewGuid=" + uploaded.Attr("ViewGuid")));
            Assert.Equal("0", deleted.Attr("Ret"));
            Assert.Equal("1", deleted.Attr("Err"));
        }

        [Fact]
        public void UrlDownloadGivesBackPlainAndDecrypted6001Files()
        {
            var plain = BrowserUpload("plain.txt", Utf8("plain text"));
            // The MIME type follows the .txt name, giving text/plain.
            var response = Get("urlDownload.ashx?FileID=" + plain.Attr("FileID") + "&viewGUID=" + plain.Attr("ViewGuid") + "&key=" + UrlDownloadKey(plain.Attr("FileID")));
            Assert.Equal("plain text", response.Content.ReadAsStringAsync().Result);
            Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);

            // a 6001 file: its bytes encrypted as FileEncryptor does, FileEncryptParam its key
            byte[] content = new byte[70000];
            new Random(5).NextBytes(content);
            string source = Path.GetTempFileName(), encrypted = Path.GetTempFileName();
            File.WriteAllBytes(source, content);
            new FileEncryptor(4242).EncryptFile(source, encrypted);
            // The 70000 bytes from seed 5 were encrypted with key 4242. The upload declares
            // FileEncrypt 6001 and sends 4242 as FileEncryptParam in the second group.
            var uploaded = Xml(Post("upload.ashx", EncryptedUploadFields(NewDesKey(),
                Fields("act", "1", "FileSize", "70000", "FileEncrypt", "6001", "Finished", "1"),
                Fields("OrigName", "secret.bin", "FileEncryptParam", "4242")), "secret.bin", File.ReadAllBytes(encrypted)));
            string fileId = uploaded.Attr("FileID"), viewGuid = Decrypt(uploaded, "ViewGuid");
            // urlDownload hands back the decrypted bytes, not the encrypted ones that were
            // uploaded.
            Assert.Equal(content, Bytes("urlDownload.ashx?FileID=" + fileId + "&viewGUID=" + viewGuid + "&key=" + UrlDownloadKey(fileId)));

            // act 18 answers with a full download URL under the host root, which a bare WebClient
            // can fetch without adding a key.
            string url = Text("urlDownload.ashx?act=18&FileID=" + fileId + "&viewGUID=" + viewGuid);
            Assert.StartsWith(Root + "Services/FileService/urlDownload.ashx?", url);
            Assert.Equal(content, new WebClient().DownloadData(url));
        }

        [Fact]
        public void UrlDownloadMimeModesShortNamesAndDeleteAfterDownload()
        {
            string longName = "a-rather-long-file-name-for-the-header.pdf";
            var uploaded = BrowserUpload(longName, Utf8("%PDF"));
            string fileId = uploaded.Attr("FileID");
            Func<string, HttpResponseMessage> download = extra =>
                Get("urlDownload.ashx?FileID=" + fileId + "&viewGUID=" + uploaded.Attr("ViewGuid") + "&key=" + UrlDownloadKey(fileId) + extra);

            // With no mode the type follows the .pdf extension. m=1 takes the mime parameter as
            // given, and m=3 sends application/x-download.
            Assert.Equal("application/pdf", download("").Content.Headers.ContentType.MediaType);
            Assert.Equal("image/png", download("&m=1&mime=image/png").Content.Headers.ContentType.MediaType);
            Assert.Equal("application/x-download", download("&m=3").Content.Headers.ContentType.MediaType);
            // sfn=1 shortens the name in Content-Disposition, which is unescaped first. The
            // 42-character name keeps its first 22 characters, then "...", then its last 7, giving
            // a-rather-long-file-nam...der.pdf.
            string shortName = Uri.UnescapeDataString(Header(download("&sfn=1"), "Content-Disposition"));
            Assert.Contains("a-rather-long-file-nam...der.pdf", shortName);

            // del=1 with a wrong edit GUID gives 404. With the right one the content is still
            // sent, and act 2 afterwards reports the file deleted (Err 1).
            Assert.Equal(HttpStatusCode.NotFound, download("&del=1&editGUID=wrong").StatusCode);
            Assert.Equal("%PDF", download("&del=1&editGUID=" + uploaded.Attr("EditGuid")).Content.ReadAsStringAsync().Result);
            Assert.Equal("1", Xml(Get("information.ashx?act=2&FileID=" + fileId + "&ViewGuid=" + uploaded.Attr("ViewGuid"))).Attr("Err"));
        }

        [Fact]
        public void UrlDownloadRefusesABadKeyAndAWrongViewGuid()
        {
            var uploaded = BrowserUpload("guarded.txt", Utf8("g"));
            string fileId = uploaded.Attr("FileID");
            // A malformed key gets the text "not authorized". A valid key with a wrong view GUID
            // gets "view guid not valid" instead.
            Assert.Equal("not authorized", Text("urlDownload.ashx?FileID=" + fileId + "&viewGUID=" + uploaded.Attr("ViewGuid") + "&key=0600bad"));
            Assert.Equal("view guid not valid", Text("urlDownload.ashx?FileID=" + fileId + "&viewGUID=wrong&key=" + UrlDownloadKey(fileId)));
            string otherFile = BrowserUpload("other.txt", Utf8("o")).Attr("FileID");
            // A key made for another file id is refused as well, so each key works only for the
            // file id it was made for.
            Assert.Equal("not authorized", Text("urlDownload.ashx?FileID=" + fileId + "&viewGUID=" + uploaded.Attr("ViewGuid") + "&key=" + UrlDownloadKey(otherFile)));
        }

        [Fact]
        public void BrowserUploadTakesEachKeyOnceAndRedirects()
        {
            // The extra FileExtendAttribute field goes along with the upload, and the reply's
            // EditGuid is 32 characters long.
            var uploaded = BrowserUpload("browser.txt", Utf8("from a browser"), new Dictionary<string, string> { ["FileExtendAttribute"] = "k:v" });
            Assert.Equal("browser.txt", uploaded.Attr("OrigName"));
            Assert.Equal(32, uploaded.Attr("EditGuid").Length);

            // act 12 with algo=0600 returns the key text, which is sent back prefixed with 0600.
            string key = "0600" + Text("browserUpload.ashx?act=12&algo=0600");
            // The first use redirects (302) to SuccessUrl with Result=success and the new FileID.
            var once = Post("browserUpload.ashx", Fields("act", "11", "key", key, "SuccessUrl", "/done"), "b.txt", Utf8("b"));
            Assert.Equal(HttpStatusCode.Found, once.StatusCode);
            Assert.Contains("/done?Result=success&FileID=", once.Headers.Location.ToString());
            // The same key fails a second time. With FailUrl it redirects with Ret=0 and Err=1,
            // and without one it answers XML with Ret 0, so each key serves one upload.
            var twice = Post("browserUpload.ashx", Fields("act", "11", "key", key, "FailUrl", "/failed"), "b.txt", Utf8("b"));
            Assert.Contains("/failed?Result=fail&Ret=0&Err=1", twice.Headers.Location.ToString());
            Assert.Equal("0", Xml(Post("browserUpload.ashx", Fields("act", "11", "key", key), "b.txt", Utf8("b"))).Attr("Ret"));
        }

        [Fact]
        public void DownloadResumesAtTheRangeOffset()
        {
            var uploaded = BrowserUpload("range.txt", Utf8("0123456789"));
            string query = "download.ashx?FileID=" + uploaded.Attr("FileID") + "&viewGUID=" + uploaded.Attr("ViewGuid");
            Assert.Equal("0123456789", Get(query).Content.ReadAsStringAsync().Result);
            // rangeFrom 6 on the ten-byte file gives 206 with Content-Range "bytes 6-9/10" and the
            // body 6789.
            var resumed = Get(query, rangeFrom: 6);
            Assert.Equal(HttpStatusCode.PartialContent, resumed.StatusCode);
            Assert.Equal("bytes 6-9/10", Header(resumed, "Content-Range"));
            Assert.Equal("6789", resumed.Content.ReadAsStringAsync().Result);
            // A wrong view GUID gives 404.
            Assert.Equal(HttpStatusCode.NotFound, Get("download.ashx?FileID=" + uploaded.Attr("FileID") + "&viewGUID=wrong").StatusCode);
        }

        [Fact]
        public void DeleteMarksTheRecordWithTheEditGuidOnly()
        {
            var uploaded = BrowserUpload("delete.txt", Utf8("d"));
            string fileId = uploaded.Attr("FileID");
            // A wrong edit GUID is refused with Err 3 and an empty OrigName.
            var refused = Xml(Post("delete.ashx", Fields("act", "3", "FileID", fileId, "EditGuid", "wrong")));
            Assert.Equal("0", refused.Attr("Ret"));
            Assert.Equal("3", refused.Attr("Err"));
            Assert.Equal("", refused.Attr("OrigName"));

            // With the right edit GUID, Ret is 3 and the record stays in the database with Deleted
            // set to 1.
            Assert.Equal("3", Xml(Post("delete.ashx", Fields("act", "3", "FileID", fileId, "EditGuid", uploaded.Attr("EditGuid")))).Attr("Ret"));
            Assert.Equal(1, FileManager.GetFileInformation(long.Parse(fileId)).Deleted);

            // Deleting again is refused with Err 1, the same code act 2 gives for a deleted file.
            var again = Xml(Post("delete.ashx", Fields("act", "3", "FileID", fileId, "EditGuid", uploaded.Attr("EditGuid"))));
            Assert.Equal("0", again.Attr("Ret"));
            Assert.Equal("1", again.Attr("Err"));
        }

        [Fact]
        public void CommandAnswersNothingButNoCache()
        {
            // command.ashx answers 200 with an empty body and Cache-Control set to no-cache and
            // no-store.
            var response = Get("command.ashx");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.True(response.Headers.CacheControl.NoCache);
            Assert.True(response.Headers.CacheControl.NoStore);
            Assert.Equal(string.Empty, response.Content.ReadAsStringAsync().Result);
        }
    }
}
