/*
 * One file part of a multipart upload, whose bytes come from a supplied stream or, when the stream
 * is null, from the disk file named by FileName. ContentLength is fixed at construction so
 * HttpUploadWalker can total the request length before WriteTo copies the bytes.
 */
using System;
using System.IO;

namespace VALRELIO.Services.FileService.Core.Client
{
    /// <summary>
    /// 待上传的文件，数据来自流或磁盘文件
    /// </summary>
    public sealed class HttpFile
    {
        private Stream dataStream;

        private long offset;

        private long length;

        public string FieldName { get; set; }

        public string FileName { get; private set; }

        public long ContentLength
        {
            get { return length; }
        }

        public HttpFile(string fieldName, string fileName, Stream stream)
        {
            FieldName = fieldName;
            FileName = fileName;

            // Built from fileName even when a stream is given, so fileName must be a usable path
            // in both cases.
            FileInfo fileInfo = new FileInfo(fileName);

            offset = 0;

            if (stream != null)
            {
                // stream.Length needs a seekable stream; with no stream, fileInfo.Length throws
                // FileNotFoundException if the file is missing.
                length = stream.Length;
            }
            else
            {
                length = fileInfo.Length;
            }

            dataStream = stream;
        }

        /// <summary>
        /// 将文件内容写入目标流
        /// </summary>
        public void WriteTo(Stream stream)
        {
            if (dataStream != null)
            {
                // Copies from the stream's current position to its end, so the bytes written match
                // ContentLength only when the stream starts at position 0.
                dataStream.CopyTo(stream);
                return;
            }

            using (FileStream fileStream = new FileStream(FileName, FileMode.Open, FileAccess.Read))
            {
                byte[] buffer = new byte[64 * 1024];

                fileStream.Position = offset;

                long written = 0;

                // Copies exactly length bytes in chunks of up to 64 KB, for example 100,000 bytes
                // as 65,536 then 34,464; a file shorter than length throws EndOfStreamException.
                while (written < length)
                {
                    int read = fileStream.Read(buffer, 0, (int)Math.Min(buffer.Length, length - written));
                    if (read == 0)
                    {
                        throw new EndOfStreamException();
                    }

                    stream.Write(buffer, 0, read);
                    stream.Flush();

                    written += read;
                }
            }
        }
    }
}
