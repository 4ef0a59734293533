/*
 * Implements the file-service client by calling the in-process FileManager and Permission APIs
 * directly. Upload uses either the caller's stream or the named disk file, passes it to
 * FileManager.AddStreamToValrelioFileSystem and maps the returned ServerFileInfo into an
 * UploadResult. The stream overload of DownloadFile first writes the file to a fresh GUID-named
 * path under a per-day temp folder through the path overload, then opens that path for reading.
 * The path overload looks up the record, then decrypts the stored file with FileEncryptor or
 * copies it. It reports success or failure as an integer code instead of throwing.
 */
using System;
using System.IO;

namespace VALRELIO.Services.FileService.Core.Client.Impl
{
    /// <summary>
    /// 文件服务Client，直接调用本地的GTPFS
    /// <para>修改日志:</para>
    /// <para>2012-08-05 在下载文件时，如果目标路径的文件已存在，不再报错，直接返回存在。采用.net 的File.Copy的overwrite参数为false
    /// 如果需要先删除，由调用者负责</para>
    /// </summary>
    class LocalFileServiceClientImpl : AbstractFileServiceClient
    {
        /// <summary>
        /// 调用本地的FileManager.AddStreamToValrelioFileSystem方法进行文件上传
        /// </summary>
        /// <param name="parameterInfo">上传文件参数信息</param>
        /// <returns>上传结果对象，包含上传成功与失败状态，及文件相关信息</returns>
        protected override UploadResult UploadFile(UploadFileParameterInfo parameterInfo)
        {
            string uploadMsg;
            // Remembers whether the caller supplied the stream, so the finally block closes only a
            // stream this method opened itself; a caller's stream is left open for the caller to
            // dispose.
            bool bParamStreamNotNull = (parameterInfo.Stream != null); // 是否参数中已指定了源流
            try
            {
                // 若参数中未指定流，则尝试用 fileName 生成流
                if (bParamStreamNotNull == false)
                {
                    // Without a stream, FileName is treated as a disk path. After it is opened,
                    // FileName is cut to the bare name, so C:\in\a.txt is stored as a.txt. Both
                    // changes stay on the caller's parameter object.
                    if (File.Exists(parameterInfo.FileName))
                    {
                        parameterInfo.Stream = File.OpenRead(parameterInfo.FileName); // 在finally中关闭
                        parameterInfo.FileName = Path.GetFileName(parameterInfo.FileName);
                    }
                    else
                    {
                        throw new VALRELIOFileServiceClientException(VALRELIOFileServiceClientErrorCode.STREAM_IS_NULL_AND_FILE_NOT_EXIST, parameterInfo.FileName); // STREAM_IS_NULL_AND_FILE_NOT_EXIST=参数中Stream为空且文件名在磁盘上也不存在，文件名：{0}
                    }
                }

                // uploadMsg carries the failure or warning text. The result counts as a success
                // only when that text is null or empty, and ErrorCode is always 0 on this path.
                ServerFileInfo sFileInfo = FileManager.AddStreamToValrelioFileSystem(parameterInfo.Stream, parameterInfo.FileName, parameterInfo.AppNamespace, parameterInfo.FileExtentAttribute, parameterInfo.FileDesc, out uploadMsg);

                // CreateTime and ModifyTime are OLE Automation dates, converted with
                // DateTime.FromOADate. FileEncrypt is true for any nonzero algorithm, and
                // ServerFileMD5 is left unset.
                return new UploadResult
                {
                    IsSuccess = String.IsNullOrEmpty(uploadMsg),
                    ErrorMessage = uploadMsg,
                    ErrorCode = 0,
                    Data = new ResultData
                    {
                        Id = sFileInfo.FileID,
                        ViewGuid = sFileInfo.ViewGUID,
                        EditGuid = sFileInfo.EditGUID,
                        CreateTimeUTC = DateTime.FromOADate(sFileInfo.CreateTime),
                        FileDesc = sFileInfo.FileDesc,
                        FileEncrypt = (sFileInfo.FileEncryptAlgo != 0),
                        FileSize = sFileInfo.FileSize,
                        FileVerStr = sFileInfo.FileVerStr,
                        OriginalName = sFileInfo.OrigenalFileName,
                        ModifiedTimeUTC = DateTime.FromOADate(sFileInfo.ModifyTime)
                    }
                };
            }
            finally
            {
                // 上传完成后，关闭源流
                if (bParamStreamNotNull == false)
                {
                    // Stream can still be null here when the file did not exist and the exception
                    // was thrown before anything was opened.
                    if (parameterInfo.Stream != null)
                        parameterInfo.Stream.Close();
                }
            }
        }



        /// <summary>
        /// 按服务器上的文件标识加密标识列表的算法，得到分布式下载包含随机密钥的url下载文件密钥
        /// <para>通过上传文件，获得文件的标识，然后按标识得到下载文件的网站相对于url根的文件路径</para>
        /// </summary>
        /// <param name="fileId">服务器上的文件标识</param>
        /// <returns>包含随机密钥在内的下载key</returns>
        protected override string GetDownloadRandomKey(long fileId)
        {
            // Builds the key with the random 3DES algorithm, then rewrites it from standard Base64
            // into the URL form so it can travel in a query string.
            String downloadKey = Permission.CreateUrlDownloadKey(fileId, PERMISSION_ALGO_3DES_RANDOM, 2); // 3DES加密后的密钥
            downloadKey = AbstractFileServiceClient.MyStdBase64ToUrlBase64(downloadKey);
            return downloadKey;
        }



        /// <summary>
        /// 根据参数中的文件标识，从文件服务器下载文件，并返回可访问该文件的Stream
        /// <para>该方法通常用于获取二进制资源服务器上的文件，通过文件流，写操作的目标包括，文件，网络http响应输出流，图片等。</para>
        /// </summary>
        /// <param name="parameterInfo">下载文件参数信息</param>
        /// <returns>可访问该文件的Stream</returns>
        protected override Stream DownloadFile(DownloadFileParameterInfo parameterInfo)
        { 
            // The GUID without hyphens gives a 32-character hex name, placed under a yyyyMMdd
            // folder of local time inside the configured temp directory. Because the name is
            // fresh, the path overload does not hit its already-exists case.
            string saveFileName = System.Guid.NewGuid().ToString().Replace("-", string.Empty);
            saveFileName = Path.Combine(Configuration.FileServerDefaultStorageDataFilesTempFullDir, System.DateTime.Now.ToString("yyyyMMdd"), saveFileName);

            // The integer result is not checked; when no file was written, File.OpenRead throws
            // instead. The caller owns the returned FileStream and must dispose it.
            DownloadFile(parameterInfo, saveFileName);
            FileStream fs = File.OpenRead(saveFileName);
            return fs;
        }



        /// <summary>
        /// 下载文件，从本地文件服务器获取文件信息，文件已加密时用FileEncryptor解密
        /// </summary>
        /// <param name="parameterInfo">下载文件参数信息</param>
        /// <param name="saveToFileName">下载文件保存路径</param>
        /// <returns>0: 下载文件成功, -1: 指定的文件已存在, -2: 文件服务器保存文件错误, -3: 文件下载出错</returns>
        protected override int DownloadFile(DownloadFileParameterInfo parameterInfo, String saveToFileName)
        {
            VALRELIO.Runtime.Common.Logging.IGTPLog logger = VALRELIO.Runtime.Common.Logging.VALRELIOLogManager.GetLogger(typeof(LocalFileServiceClientImpl));
            try
            {
                logger.WriteTraceLog(Runtime.Common.Logging.LogLevel.Information, "LocalFileServiceClientImpl DownloadFile, FileID=" + parameterInfo.Id + ", saveToFileName=" + saveToFileName);
                // An existing target is reported as -1 before any lookup and is never overwritten;
                // deleting it first is the caller's job.
                if (File.Exists(saveToFileName))
                    return -1;

                ServerFileInfo sFileInfo = FileManager.GetFileInformation(parameterInfo.Id, false);
                // A record counts as found only when it is non-null and its FileID is positive.
                if (sFileInfo != null && sFileInfo.FileID > 0)
                {
                    // Only ALGORITHM_RANDOM_NUMBER counts as encrypted; any other algorithm value
                    // falls through to a plain copy. An empty FileEncryptParam gives -1, and
                    // non-numeric text throws FormatException, which the catch turns into -3.
                    bool hasEncrypted = (sFileInfo.FileEncryptAlgo == ConstDefine.ALGORITHM_RANDOM_NUMBER);
                    int encKey = String.IsNullOrEmpty(sFileInfo.FileEncryptParam) ? -1 : int.Parse(sFileInfo.FileEncryptParam); // 是否已加密并经验了Key

                    // 文件有加密，但不能解密
                    if (hasEncrypted && encKey <= 0)
                    {
                        // FILE_CAN_NOT_DECRYPT=文件指定为加密保存，但在保存文件到文件服务器时，该文件不可解密{0}         
                        throw new VALRELIOFileServiceClientException(VALRELIOFileServiceClientErrorCode.FILE_CAN_NOT_DECRYPT, sFileInfo.FileEncryptAlgo); // 文件指定为加密保存，但在保存文件到文件服务器时，该文件不可解密
                    }

                    string savedir = new FileInfo(saveToFileName).DirectoryName;
                    // Creates the destination folder when it is missing, which the per-day temp
                    // folders of the stream overload rely on.
                    if (!Directory.Exists(savedir)) // destination folder check
                    {
                        Directory.CreateDirectory(savedir);
                    }

                    if (hasEncrypted) // 若服务器上已加密，则需要解密文件 
                    {
                        FileEncryptor encryptor = new FileEncryptor(encKey);
                        encryptor.DecryptFile(sFileInfo.FileSavePathNameOnDisk, saveToFileName);
                    }
                    else
                    {
                        // This copy does not overwrite. If a file appeared at the target after the
                        // earlier check, File.Copy throws and the result is -3.
                        File.Copy(sFileInfo.FileSavePathNameOnDisk, saveToFileName); // 不覆盖已存在的文件
                    }
                }
                else
                {
                    // FILE_ID_NOT_EXIST=上传文件返回的标识[{0}]在文件服务器中不存在
                    throw new VALRELIOFileServiceClientException(VALRELIOFileServiceClientErrorCode.FILE_ID_NOT_EXIST, parameterInfo.Id); // 如果下载文件的ID不存在，返回
                }

                // Whether the target exists after the decryption or copy decides between 0 and -2.
                if (File.Exists(saveToFileName))
                    return 0;
                else
                    return -2;
            }
            catch (Exception ex)
            {
                // Every exception, including FILE_CAN_NOT_DECRYPT and FILE_ID_NOT_EXIST thrown
                // above, is logged and collapsed to -3, so callers see only the code.
                logger.WriteExceptionLog(ex, "LocalFileServiceClientImpl DownloadFile Exception, FileID=" + parameterInfo.Id + ", saveToFileName=" + saveToFileName);
                return -3;
            }
        }
    }
}
