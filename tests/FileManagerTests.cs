using System.IO;
using System.Text;
using Xunit;

namespace VALRELIO.Services.FileService.Tests
{
    public class FileManagerTests
    {
        [Fact]
        public void StreamIsStoredAndFoundAgainByItsId()
        {
            byte[] content = Encoding.UTF8.GetBytes("a stream for the file system");
            string failMessage;
            ServerFileInfo stored = FileManager.AddStreamToValrelioFileSystem(new MemoryStream(content), "note.txt", "TestApp", "k:v", "a note", out failMessage);

            Assert.Equal(string.Empty, failMessage);
            Assert.Equal(stored.ViewGUID, FileManager.GetFileViewGUID(stored.FileID));
            Assert.Equal(content, File.ReadAllBytes(stored.FileSavePathNameOnDisk));
        }
    }
}
