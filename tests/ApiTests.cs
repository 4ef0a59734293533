using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using VALRELIO.Services.AccessGate.Api;
using VALRELIO.Services.FileService.Core.Client;
using VALRELIO.Services.FileService.Core.DAL;
using Xunit;

namespace VALRELIO.Services.FileService.Tests
{
    /// <summary>The server-side and client APIs called in the caller's process.</summary>
    public class ApiTests
    {
        static ApiTests()
        {
            // Outside a web host, Mono's HttpUtility reads its encoder from System.Web's configuration, and from
            // then on this process's settings come from the test host's own config file: give it the encoder.
            System.Web.Util.HttpEncoder.Current = new System.Web.Util.HttpEncoder();
        }

        /// <summary>A 6001 file as an encrypting client leaves it: bytes encrypted by FileEncryptor, the key in FileEncryptParam.</summary>
        internal static ServerFileInfo Store6001File(byte[] content, int key)
        {
            var info = new ServerFileInfo();
            // ServerFile fills info through the ref argument, so the record's id and server name
            // come from the service's own numbering rather than from the test.
            ServerFile.GetNextFileIDAndName(ref info);
            info.AppNamespace = "TestApp";
            // The storage folder is chosen from the app namespace, so AppNamespace has to be set
            // on the line before.
            info.StorageDirID = FileManager.SelectStorageDirID(info.AppNamespace);
            info.RandomPath = "1";
            info.OrigenalFileName = "secret.bin";
            // Both sizes are the plain length of content, for example 150000 in the local-client
            // test.
            info.FileSize = info.OrigenalFileSize = content.Length;
            // The record is marked finished and active; information.ashx refuses an unfinished
            // record with Err 2, as HandlerTests shows.
            info.UploadFinished = 1;
            info.Active = 1;
            info.FileEncryptAlgo = 6001;
            // The key is stored as its decimal text, so 9876 becomes "9876". It is the same int
            // given to FileEncryptor below, which leaves a reader of the record with the key that
            // encrypted the bytes.
            info.FileEncryptParam = key.ToString();
            // The GUIDs are fresh and in the 32-digit "N" form. Reads must present the view GUID,
            // and changes must present the edit GUID.
            info.ViewGUID = Guid.NewGuid().ToString("N");
            info.EditGUID = Guid.NewGuid().ToString("N");
            // The plain bytes go to a temporary file. The storage folder is created first so the
            // encrypted file has somewhere to go, and only the encrypted copy lands at the
            // record's disk path.
            string plain = Path.GetTempFileName();
            File.WriteAllBytes(plain, content);
            Directory.CreateDirectory(info.FileSaveDirOnDisk);
            new FileEncryptor(key).EncryptFile(plain, info.FileSavePathNameOnDisk);
            // The insert is expected to answer 0 on success, and the record returned is the same
            // instance filled above.
            Assert.Equal(0, new ServerFile().InsertUploadFileInfo(info));
            return info;
        }

        /// <summary>
        /// Copies the whole stream into memory and disposes it, which also closes the download
        /// streams that the clients hand back.
        /// </summary>
        private static byte[] ReadAll(Stream stream)
        {
            using (stream)
            {
                var copy = new MemoryStream();
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        [Fact]
        public void StreamIsStoredAndFoundAgainByItsId()
        {
            byte[] content = Encoding.UTF8.GetBytes("a stream for the file system");
            string failMessage;
            // The stream is added under TestApp with extension attribute k:v. On success
            // failMessage comes back as the empty string, not null.
            ServerFileInfo stored = FileManager.AddStreamToValrelioFileSystem(new MemoryStream(content), "note.txt", "TestApp", "k:v", "a note", out failMessage);

            Assert.Equal(string.Empty, failMessage);
            // The view GUID looked up by id must match the one returned, which shows the record
            // was written.
            Assert.Equal(stored.ViewGUID, FileManager.GetFileViewGUID(stored.FileID));
            // The stored bytes are compared as given, unencrypted.
            Assert.Equal(content, File.ReadAllBytes(stored.FileSavePathNameOnDisk));
        }

        [Fact]
        public void DiskFilesAreAddedCopiedAndDeactivated()
        {
            string source = Path.GetTempFileName();
            File.WriteAllText(source, "on disk");
            string failMessage;
            // With a null app namespace and extension attribute, the record falls back to the
            // VALRELIO namespace, as the next assert expects.
            ServerFileInfo added = FileManager.AddDiskFileToValrelioFileSystem(source, null, null, "from disk", out failMessage);
            Assert.Equal("VALRELIO", added.AppNamespace);
            Assert.Equal("on disk", File.ReadAllText(added.FileSavePathNameOnDisk));

            // Copies the file into OtherApp. The copy's server name ends with the source id in
            // parentheses and ".z", so source 42 gives a name ending "(42).z".
            ServerFileInfo copy = FileManager.PhysicalCopy(added.FileID, added.ViewGUID, "OtherApp", "copy", "c:1", out failMessage);
            Assert.Equal(string.Empty, failMessage);
            Assert.EndsWith("(" + added.FileID + ").z", copy.ServerFileName);
            // The copy's own record points at a disk file with the same text.
            Assert.Equal("on disk", File.ReadAllText(FileManager.GetFileInformation(copy.FileID).FileSavePathNameOnDisk));
            // A wrong view GUID gives null. Only the id -7 case below checks that failMessage is
            // filled.
            Assert.Null(FileManager.PhysicalCopy(added.FileID, "wrong", "OtherApp", "copy", "c:1", out failMessage));
            Assert.Null(FileManager.PhysicalCopy(-7, "", "OtherApp", "copy", "c:1", out failMessage));
            Assert.NotEmpty(failMessage);

            // SetFileActive answers -1 for a wrong edit GUID and 0 for the right one, and the
            // Active flag then reads back as 0.
            Assert.Equal(-1, FileManager.SetFileActive(false, added.FileID, "wrong"));
            Assert.Equal(0, FileManager.SetFileActive(false, added.FileID, added.EditGUID));
            Assert.Equal(0, FileManager.GetFileInformation(added.FileID).Active);
        }

        [Fact]
        public void LocalClientUploadsReadsAndDownloadsDecrypting6001Files()
        {
            // The test expects the factory's client to be a DefaultFileServiceClient with
            // IsLocalMode true, unlike the remote test below, which builds its client on an
            // address.
            var client = (IAdvanceFileServiceClient)FileServiceClientFactory.CreateClient();
            Assert.True(((DefaultFileServiceClient)client).IsLocalMode);

            UploadResult uploaded = client.UploadFile(new UploadFileParameterInfo
            {
                FileName = "local.txt", Stream = new MemoryStream(Encoding.UTF8.GetBytes("local body")), AppNamespace = "TestApp", FileDesc = "local"
            });
            Assert.True(uploaded.IsSuccess);
            // Reads the record back by the id in the upload result. OriginalName holds the name
            // given at upload.
            GetFileInfoResult info = client.GetFileInformation(new GetFileInfoParameterInfo { Id = uploaded.Data.Id });
            Assert.True(info.IsSuccess);
            Assert.Equal("local.txt", info.Data.OriginalName);

            // The 150000 bytes come from a Random seeded with 3, so every run uses the same
            // content. It is stored as algorithm 6001 with key 9876.
            byte[] content = new byte[150000];
            new Random(3).NextBytes(content);
            ServerFileInfo secret = Store6001File(content, 9876);
            var parameters = new DownloadFileParameterInfo { Id = secret.FileID, ViewGuid = secret.ViewGUID };
            // The target folder is a new GUID that the test never creates, so DownloadFile is
            // expected to make it. The 0 result and the bytes read back show the content arrived
            // decrypted.
            string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "secret.bin");
            Assert.Equal(0, client.DownloadFile(parameters, target));
            Assert.Equal(content, File.ReadAllBytes(target));
            // A second download to the now existing target is expected to give -1.
            Assert.Equal(-1, client.DownloadFile(parameters, target));
            // The stream overload returns the decrypted bytes as well, and ReadAll disposes the
            // stream.
            Assert.Equal(content, ReadAll(client.DownloadFile(parameters)));
        }

        [Fact]
        public void RemoteClientConnectsUploadsDownloadsAndReadsTheServersMd5()
        {
            IAdvanceFileServiceClient client = new DefaultFileServiceClient(new IpPort { IpAddress = "127.0.0.1", Port = 8080 }, false);
            byte[] content = Encoding.UTF8.GetBytes("sent by the remote client");
            UploadResult uploaded = client.UploadFile(new UploadFileParameterInfo
            {
                FieldName = "file", FileName = "remote.txt", Stream = new MemoryStream(content), AppNamespace = "TestApp", FileExtentAttribute = "k:v", FileDesc = "remote"
            });
            Assert.True(uploaded.IsSuccess);
            long id = uploaded.Data.Id;
            var parameters = new DownloadFileParameterInfo { Id = id, ViewGuid = uploaded.Data.ViewGuid };

            // The upload parameter is named FileExtentAttribute, and the stored record gives it
            // back as FileExtendAttribute.
            Assert.Equal("k:v", FileManager.GetFileInformation(id).FileExtendAttribute);
            // The download URL built by the client is fetched with a bare WebClient, so it must
            // work without any client state.
            Assert.Equal(content, new WebClient().DownloadData(client.GetDownloadUrl(parameters)));
            string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            Assert.Equal(0, client.DownloadFile(parameters, target));
            Assert.Equal(content, File.ReadAllBytes(target));
            Assert.Equal(content, ReadAll(client.DownloadFile(parameters)));

            // With GetTheDiskFileMD5 the server hashes its disk file. The hex string is compared
            // with Host.Md5Hex of the uploaded bytes, and ErrorMessage is shown if the call fails.
            GetFileInfoResult info = client.GetFileInformation(new GetFileInfoParameterInfo { Id = id, GetTheDiskFileMD5 = true });
            Assert.True(info.IsSuccess, info.ErrorMessage);
            Assert.Equal(Host.Md5Hex(content), info.Data.ServerFileMD5);

            // The constructor is expected to throw when nothing answers on loopback port 9, so no
            // client is made for a server it cannot reach.
            Assert.Throws<VALRELIOFileServiceClientException>(() => new DefaultFileServiceClient(new IpPort { IpAddress = "127.0.0.1", Port = 9 }, false));
        }

        /// <summary>The body that the walker sends, as a server on this machine receives it.</summary>
        private static string PostAndCapture(Action<HttpUploadWalker> fill, out string contentType)
        {
            // Binding to port 0 lets the system choose a free port. The probe is stopped at once
            // so HttpListener can take that port for its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(root);
                listener.Start();
                var walker = new HttpUploadWalker(new Uri(root + "upload"));
                fill(walker);
                // GetResponse blocks until the server answers, so it runs on another task. Called
                // on this thread, it would wait before GetContext was ever reached.
                Task sent = Task.Run(() => walker.GetResponse().Close());
                // GetContext waits for the request, and the body is read before Response.Close,
                // which lets GetResponse return. sent.Wait then surfaces any error thrown on the
                // sending side.
                HttpListenerContext received = listener.GetContext();
                contentType = received.Request.ContentType;
                string body = new StreamReader(received.Request.InputStream).ReadToEnd();
                received.Response.Close();
                sent.Wait();
                return body;
            }
        }

        [Fact]
        public void UploadWalkerClosesTheMultipartBodyAndEncodesForms()
        {
            string contentType;
            string body = PostAndCapture(walker =>
            {
                walker.Form.Add("a", "1");
                walker.Files.Add(new HttpFile("f", "x.txt", new MemoryStream(Encoding.UTF8.GetBytes("X"))));
                walker.Files.Add(new HttpFile("g", "y.txt", new MemoryStream(Encoding.UTF8.GetBytes("Y"))));
            }, out contentType);
            // The boundary is taken from Content-Type. With "multipart/form-data; boundary=XYZ",
            // the text after the 9 characters of "boundary=" is XYZ, and each part starts with
            // "--XYZ".
            string boundary = "--" + contentType.Substring(contentType.IndexOf("boundary=") + 9);
            string file = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n{2}\r\n";
            // Form fields come before files, files keep the order they were added, each part ends
            // with CRLF, and the body closes with the boundary followed by "--".
            Assert.Equal(boundary + "\r\nContent-Disposition: form-data; name=\"a\"\r\n\r\n1\r\n"
                + boundary + "\r\n" + string.Format(file, "f", "x.txt", "X")
                + boundary + "\r\n" + string.Format(file, "g", "y.txt", "Y") + boundary + "--\r\n", body);

            // With a form and no files the body is URL-encoded. The space becomes +, & becomes %26
            // and = becomes %3d, in lower-case hex.
            Assert.Equal("q=a+b%26c%3dd", PostAndCapture(walker => walker.Form.Add("q", "a b&c=d"), out contentType));
        }

        [Fact]
        public void AttachmentsAreInsertedListedRekeyedUpdatedAndDeleted()
        {
            string failMessage;
            ServerFileInfo file = FileManager.AddStreamToValrelioFileSystem(new MemoryStream(new byte[] { 1, 2 }), "att.bin", "TestApp", "", "before", out failMessage);
            string tempKey = "tmp-" + Guid.NewGuid().ToString("N"), key = Guid.NewGuid().ToString("N");
            // The attachment row is written directly, with the table name in lower case and a
            // temporary key, and it points at the file just added.
            Assert.Equal(0, ServerFileAttachment.InsertFileAttachment(new ServerFileAttachmentInfo
            {
                TableName = "t_order", TableKey = tempKey, FileID = file.FileID, ViewGUID = file.ViewGUID, EditGUID = file.EditGUID,
                FileName = "att.bin", FileSize = 2, FileDesc = "before", AppNamespace = "TestApp"
            }));

            IAttachment attachments = FileAttachmentFactoty.GetFileAttachment();
            // Listing with T_ORDER is expected to find the row saved under t_order.
            Assert.Equal(file.FileID, attachments.GetFileAttachmentList("T_ORDER", tempKey).Single().FileID);
            // Re-keying moves the row from the temporary key to the final one, so the old key then
            // lists nothing.
            Assert.Equal(0, attachments.UpdateFileAttachmentKey("t_order", tempKey, key));
            Assert.Empty(attachments.GetFileAttachmentList("t_order", tempKey));

            // Updating the description changes both the attachment row and the file record itself.
            Assert.Equal(0, ServerFileAttachment.UpdateFileAttachment("t_order", key, file.FileID, "after"));
            Assert.Equal("after", ServerFileAttachment.GetFileAttachmentInfo(file.FileID, file.ViewGUID).FileDesc);
            Assert.Equal("after", FileManager.GetFileInformation(file.FileID).FileDesc);
            // A wrong view GUID gives null rather than the row.
            Assert.Null(ServerFileAttachment.GetFileAttachmentInfo(file.FileID, "wrong"));

            // Deleting answers 0 the first time and -1 once the row is already gone.
            Assert.Equal(0, ServerFileAttachment.DeleteFileAttachment("t_order", key, file.FileID));
            Assert.Empty(attachments.GetFileAttachmentList("t_order", key));
            Assert.Equal(-1, ServerFileAttachment.DeleteFileAttachment("t_order", key, file.FileID));
        }
    }
}
