/*
 * Exercises the file service's server-side rules directly in the test process rather than over
 * HTTP. The areas covered are one-time permission keys, confinement of temp paths, choice of
 * storage by namespace, buffer and file encryption, encrypted storage of a file's parameter, and
 * file MD5. The storage test writes rows into the shared database and deletes them in `finally`.
 * It relies on tests not running in parallel, which the assembly attribute in Host.cs switches
 * off.
 */
using System;
using System.Data;
using System.IO;
using VALRELIO.Services.FileService.Core.DAL;
using VALRELIO.Services.GSqlWraper;
using Xunit;

namespace VALRELIO.Services.FileService.Tests
{
    /// <summary>The rules that the jobs rest on, called in the test process.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Expected paths in these tests are built from the default storage's data directory.
        /// </summary>
        private static readonly string DataFiles = Configuration.FileServerDefaultStorageDataFilesFullDir;

        [Fact]
        public void PermissionKeysAreTakenOnceAndOpenOnlyWhatTheyWereMadeFor()
        {
            foreach (var algo in new[] { "0600", "0601" })
            {
                // Each algorithm prefix is checked the same way: the key carries its prefix, it
                // fails for another file ID, and it passes exactly once for its own.
                string key = Permission.CreateUrlDownloadKey(5, algo);
                Assert.StartsWith(algo, key);
                // The wrong-ID check must not use up the key, since the next line still validates
                // it.
                Assert.False(Permission.ValidateUrlDownloadKey(6, key));
                Assert.True(Permission.ValidateUrlDownloadKey(5, key));
                Assert.False(Permission.ValidateUrlDownloadKey(5, key));
            }

            string uploadKey = Permission.CreateBrowserUploadKey("0600");
            // A browser upload key does not open a temp download, but it does pass as an upload
            // key.
            Assert.False(Permission.ValidateDownloadTempKey("/tmp/x", uploadKey));
            Assert.True(Permission.ValidateBrowserUploadKey(uploadKey));
            Assert.False(Permission.ValidateBrowserUploadKey("0601" + "not3des"));

            // 0602 needs a signed-in user of the request, and there is none here
            Assert.Equal(string.Empty, Permission.CreateUrlDownloadKey(5, "0602"));
            Assert.Equal(string.Empty, Permission.CreateUrlDownloadRandomString(5, "0602"));
            // A 0600 random string under a 0602 prefix is still rejected.
            Assert.False(Permission.ValidateUrlDownloadKey(5, "0602" + Permission.CreateUrlDownloadRandomString(5, "0600")));
        }

        [Fact]
        public void TempPathsStayInsideTheStorageAndTakeOnlyListedFolders()
        {
            // A plain name goes under Temp. A leading ':' names a folder at the storage root,
            // which is accepted here for AppFiles and Exchange with either separator.
            Assert.Equal(Path.Combine(DataFiles, "Temp", "a"), FileManager.GetTempFileDirOnDisk("a"));
            Assert.Equal(Path.Combine(DataFiles, @"AppFiles\x"), FileManager.GetTempFileDirOnDisk(@":AppFiles\x"));
            Assert.Equal(Path.Combine(DataFiles, "Exchange/x"), FileManager.GetTempFileDirOnDisk(":Exchange/x"));
            // Private is not an accepted folder, and any `..` that climbs out, even after a normal
            // segment, yields null.
            Assert.Null(FileManager.GetTempFileDirOnDisk(@":Private\x"));
            Assert.Null(FileManager.GetTempFileDirOnDisk(@"..\..\x"));
            Assert.Null(FileManager.GetTempFileDirOnDisk("a/../../../x"));

            Assert.Equal(Path.Combine(DataFiles, "Temp", "a", "f.txt"), FileManager.GetTempFileFullPathNameOnDisk("a", "f.txt"));
            // The file name is checked too: "../f.txt" would leave the temp folder, so null comes
            // back.
            Assert.Null(FileManager.GetTempFileFullPathNameOnDisk("a", "../f.txt"));
            Assert.Null(FileManager.GetTempFileFullPathNameOnDisk(@":Private\x", "f.txt"));
        }

        [Fact]
        public void NamespacesFindTheirStorageAndTheDefaultWhenNoneFits()
        {
            // Unique directories keep each run's rows and files apart.
            string only = Path.Combine(Path.GetTempPath(), "only-" + Guid.NewGuid().ToString("N"));
            string mapped = Path.Combine(Path.GetTempPath(), "mapped-" + Guid.NewGuid().ToString("N"));
            // Both parameters are bound on every statement, whether or not its SQL uses them.
            Action<string> sql = text => LiteDB.ExecuteNonQuery(text, p =>
            {
                p.AddWithValue("ONLY", DbType.String, only);
                p.AddWithValue("MAPPED", DbType.String, mapped);
            });
            try
            {
                // With no storage rows, every namespace falls back to "default", which maps to the
                // configured data directory.
                Assert.Equal("default", FileManager.SelectStorageDirID("AnyApp"));
                Assert.Equal(DataFiles, FileManager.GetStorageDataFilesDirectory("default"));

                sql("INSERT INTO T_FS_STORAGE (F_STORAGE_ID, F_STORAGE_PATH, F_STATUS) VALUES ('s1', :ONLY, 0)");
                // A single storage row with status 0 is chosen even for an unmapped namespace.
                Assert.Equal("s1", FileManager.SelectStorageDirID("AnyApp"));

                sql("INSERT INTO T_FS_STORAGE (F_STORAGE_ID, F_STORAGE_PATH, F_STATUS) VALUES ('s2', :MAPPED, 0)");
                sql("INSERT INTO T_FS_STORAGE_APP (F_STORAGE_ID, F_APP_NAMESPACE) VALUES ('s2', 'MappedApp')");
                // Namespace matching ignores case. Once a second storage exists, an unmapped
                // namespace goes back to "default" instead of s1.
                Assert.Equal("s2", FileManager.SelectStorageDirID("mappedapp"));
                Assert.Equal("default", FileManager.SelectStorageDirID("AnyApp"));
                // Storage IDs also match regardless of case: "S2" finds s2.
                Assert.Equal(mapped, FileManager.GetStorageDataFilesDirectory("S2"));

                string failMessage;
                ServerFileInfo stored = FileManager.AddStreamToValrelioFileSystem(new MemoryStream(new byte[] { 7 }), "m.bin", "MappedApp", null, null, out failMessage);
                // The stored file lands in a MappedApp folder under the mapped storage. The lookup
                // by FileID returns a path that exists on disk.
                Assert.StartsWith(Path.Combine(mapped, "MappedApp"), stored.FileSavePathNameOnDisk);
                Assert.True(File.Exists(FileManager.GetFileInformation(stored.FileID).FileSavePathNameOnDisk));
            }
            finally
            {
                // App mappings are deleted before their storage rows.
                sql("DELETE FROM T_FS_STORAGE_APP WHERE F_STORAGE_ID IN ('s1', 's2')");
                sql("DELETE FROM T_FS_STORAGE WHERE F_STORAGE_ID IN ('s1', 's2')");
            }
        }

        [Fact]
        public void BufferAndFileEncryptionRoundTripAcrossPacksAndFromTheMiddle()
        {
            byte[] plain = new byte[200000];
            new Random(1).NextBytes(plain);
            byte[] cipher = (byte[])plain.Clone();
            var encryptor = new BufferEncryptor(123);
            byte[] first = new byte[80000], rest = new byte[120000];
            Array.Copy(cipher, first, 80000);
            Array.Copy(cipher, 80000, rest, 0, 120000);
            // One encryptor handles both chunks, so its state carries across calls. The two pieces
            // together must equal one pass over 200000 bytes.
            encryptor.EncryptBuffer(ref first, first.Length);
            encryptor.EncryptBuffer(ref rest, rest.Length);
            Array.Copy(first, cipher, 80000);
            Array.Copy(rest, 0, cipher, 80000, 120000);
            Assert.NotEqual(plain, cipher);

            byte[] middle = new byte[100000];
            Array.Copy(cipher, 70000, middle, 0, middle.Length);
            // The second argument resumes at byte 70000. The 100000 bytes read here run from 70000
            // to 170000, which crosses the chunk boundary at 80000.
            new BufferEncryptor(123, 70000).DecryptBuffer(ref middle, middle.Length);
            for (int i = 0; i < middle.Length; i++)
                Assert.Equal(plain[70000 + i], middle[i]);

            string source = Path.GetTempFileName(), encrypted = Path.GetTempFileName(), decrypted = Path.GetTempFileName();
            File.WriteAllBytes(source, plain);
            new FileEncryptor(123).EncryptFile(source, encrypted);
            byte[] byHand = (byte[])plain.Clone();
            // File encryption must equal buffer encryption keyed by `GetRealKey(123, length)`.
            new BufferEncryptor(BufferEncryptor.GetRealKey(123, plain.Length)).EncryptBuffer(ref byHand, byHand.Length);
            Assert.Equal(byHand, File.ReadAllBytes(encrypted));
            new FileEncryptor(123).DecryptFile(encrypted, decrypted);
            Assert.Equal(plain, File.ReadAllBytes(decrypted));

            // In these cases the real key is key plus length (123 + 200000 = 200123). Near
            // int.MaxValue, where the sum would overflow, the key comes back unchanged.
            Assert.Equal(200123, BufferEncryptor.GetRealKey(123, 200000));
            Assert.Equal(int.MaxValue - 5, BufferEncryptor.GetRealKey(int.MaxValue - 5, 200000));
        }

        [Fact]
        public void FileEncryptParamIsStoredEncryptedFor6001AndReadBackPlain()
        {
            ServerFileInfo secret = ApiTests.Store6001File(new byte[] { 1, 2, 3 }, 31337);
            DataSet raw = LiteDB.ExecuteDataSet("SELECT F_FILE_ENCRYPT_PARAM FROM T_FS_FILE WHERE F_FILE_ID = :ID",
                p => p.AddWithValue("ID", DbType.Int64, secret.FileID), null, "default", null);
            // The raw column must not hold the plain value, while `GetSingleFileInfo` returns it
            // decrypted.
            Assert.NotEqual("31337", raw.Tables[0].Rows[0][0]);
            Assert.Equal("31337", new ServerFile().GetSingleFileInfo(secret.FileID).FileEncryptParam);
        }

        [Fact]
        public void Md5OfAnEmptyFileAndOfOneLongerThanABlock()
        {
            string empty = Path.GetTempFileName();
            // `GetTempFileName` creates an empty file, and D41D8CD98F00B204E9800998ECF8427E is the
            // standard MD5 of zero bytes.
            Assert.Equal("D41D8CD98F00B204E9800998ECF8427E", FileManager.GetFileMD5(empty));

            // 2621440 bytes is 2.5 MiB. The file-based MD5 must match `Md5Hex` computed over the
            // whole array in memory.
            byte[] content = new byte[2621440];
            new Random(2).NextBytes(content);
            string large = Path.GetTempFileName();
            File.WriteAllBytes(large, content);
            Assert.Equal(Host.Md5Hex(content), FileManager.GetFileMD5(large));
        }
    }
}
