/*
 * Registers files in the file service's storage. It accepts an HTTP upload, a stream, an existing
 * disk file or an already stored file, writes a physical copy under the storage directory and
 * inserts a metadata row. Each add path asks ServerFile for a new ID and name, then fills the rest
 * of a ServerFileInfo in a per-source helper. It then creates the target directory, writes the
 * bytes and calls InsertUploadFileInfo, where a return of 0 is the only success. The add and copy
 * methods report failure as null plus a message in failMessage, logging exceptions instead of
 * throwing. Supporting members resolve storage IDs and directories by app namespace, hash files
 * with MD5, keep temp paths inside the default storage root, load a MIME map once into a static
 * field and map network drives through P/Invoke.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web;

using VALRELIO.Services.FileService.Core;
using VALRELIO.Services.FileService.Core.Client;
using VALRELIO.Services.FileService.Core.DAL;
using VALRELIO.Runtime.Common;
using VALRELIO.Runtime.Common.Logging;

namespace VALRELIO.Services.FileService
{
    /// <summary>
    /// 文件服务管理类
    /// </summary>
    public class FileManager
    {

        /// <summary>
        /// 从磁盘文件路径获取文件信息
        /// </summary>
        /// <param name="diskFileFullPathName">磁盘文件全路径</param>
        /// <param name="appNamespace">应用命名空间</param>
        /// <param name="extendAttribute">扩展属性</param>
        /// <param name="desc">描述</param>
        /// <param name="fileInfo">ServerFileInfo实例</param>
        private static void _getTheDiskFileInfo(string diskFileFullPathName, string appNamespace, string extendAttribute, string desc,
            ref ServerFileInfo fileInfo)
        {
            // Only the source's name, UTC creation and write times and length are read here; the
            // caller has already checked that the path exists, and the bytes are copied later by
            // File.Copy.
            FileInfo fi = new FileInfo(diskFileFullPathName);

            //固定 不是上传临时文件 表示文件上传完毕
            fileInfo.IsUploadTemp = false; fileInfo.UploadTempSavePath = string.Empty;
            // UploadFinished 1 together with IsUploadTemp false marks the record as a completed,
            // non-temporary upload.
            fileInfo.UploadFinished = 1;

            // Next(127) yields 0 to 126, so RandomPath is one of 127 strings such as "42".
            Random r = new Random(); fileInfo.RandomPath = r.Next(127).ToString();//设置在服务器端返回的随机数用来实现相对分散存储的效果


            // FileInfo.Name is the last path segment, e.g. "C:\in\report.pdf" gives "report.pdf".
            fileInfo.OrigenalFileName = fi.Name;

            // An empty or null namespace is stored as "VALRELIO". The storage directory is chosen
            // from the stored value.
            fileInfo.AppNamespace = string.IsNullOrEmpty(appNamespace) ? ConstDefine.VALRELIO_FS_DEFAULT_APP_NAMESPACE : appNamespace;
            // SelectStorageDirID asks the storage table and falls back to the default storage ID
            // constant when the lookup comes back empty.
            fileInfo.StorageDirID = SelectStorageDirID(fileInfo.AppNamespace);

            // Times are stored as OLE Automation dates (fractional days since the OLE epoch) taken
            // from the file's UTC times, whereas the HTTP and stream helpers use local
            // DateTime.Now.
            fileInfo.CreateTime = fi.CreationTimeUtc.ToOADate();
            fileInfo.ModifyTime = fi.LastWriteTimeUtc.ToOADate();

            // Both sizes start equal to the source length in bytes.
            fileInfo.FileSize = fi.Length;
            fileInfo.OrigenalFileSize = fi.Length;

            fileInfo.FileExtendAttribute = extendAttribute ?? string.Empty;

            // Hashes start empty; an MD5 is only computed on request by GetFileInformation.
            fileInfo.FileHash = string.Empty; fileInfo.FileSamplingHash = string.Empty; fileInfo.FileHashAlgo = string.Empty;

            fileInfo.FileDesc = desc ?? string.Empty;

            fileInfo.FileEncryptAlgo = 0;
            fileInfo.FileEncryptParam = string.Empty;
            fileInfo.EncryptCustomAlgo = string.Empty;
            fileInfo.EncryptCustomAlgoParam = string.Empty;

            fileInfo.Active = 1;//当前文件是有效的

            //本机上传
            fileInfo.UploadIp = @"127.0.0.1";

            #region 文件传输的加密解密相关

            //客户端加密POST的算法
            fileInfo.FormDataEncryptAlgorithm = string.Empty;
            //客户端加密POST的Key
            fileInfo.FormDataEncryptKey = string.Empty;
            //客户端的RSA公钥 用来加密返回给他的信息
            fileInfo.ClientRSAPublicKey = string.Empty;

            #endregion

            // Runs after the algorithm, key and client public key above are emptied, so it sees no
            // transfer encryption settings.
            fileInfo.TryDecryptClientPostData();

            // UploadTime is local time, unlike the UTC-based CreateTime and ModifyTime in this
            // helper.
            fileInfo.UploadTime = System.DateTime.Now;

            //文件编辑GUID
            fileInfo.EditGUID = System.Guid.NewGuid().ToString().Replace("-", string.Empty);

            //文件ViewGUID
            fileInfo.ViewGUID = System.Guid.NewGuid().ToString().Replace("-", string.Empty);
        }

        /// <summary>
        /// Fills a ServerFileInfo for an HTTP upload with the same defaults as the disk helper;
        /// name and size come from the posted file, and both timestamps are the current local time
        /// because an upload carries no source file times.
        /// </summary>
        private static void _getTheHttpPostedFileInfo(HttpPostedFile postedFile, string appNamespace, string extendAttribute, string desc,
            ref ServerFileInfo fileInfo)
        {            
            //固定 不是上传临时文件 表示文件上传完毕
            fileInfo.IsUploadTemp = false;
            fileInfo.UploadTempSavePath = string.Empty;
            fileInfo.UploadFinished = 1;

            Random r = new Random();
            fileInfo.RandomPath = r.Next(127).ToString(); //设置在服务器端返回的随机数用来实现相对分散存储的效果

            // GetFileName strips any client-side directory, so a full client path such as
            // "C:\Users\a\doc.txt" becomes "doc.txt".
            fileInfo.OrigenalFileName = System.IO.Path.GetFileName(postedFile.FileName);

            fileInfo.AppNamespace = string.IsNullOrEmpty(appNamespace) ? ConstDefine.VALRELIO_FS_DEFAULT_APP_NAMESPACE : appNamespace;
            fileInfo.StorageDirID = SelectStorageDirID(fileInfo.AppNamespace);

            fileInfo.CreateTime = System.DateTime.Now.ToOADate();
            fileInfo.ModifyTime = System.DateTime.Now.ToOADate();

            // ContentLength is an int, so the stored size is the request's declared length in
            // bytes.
            fileInfo.FileSize = postedFile.ContentLength;
            fileInfo.OrigenalFileSize = postedFile.ContentLength;

            fileInfo.FileExtendAttribute = extendAttribute ?? string.Empty;

            fileInfo.FileHash = string.Empty;
            fileInfo.FileSamplingHash = string.Empty;
            fileInfo.FileHashAlgo = string.Empty;

            fileInfo.FileDesc = desc ?? string.Empty;

            fileInfo.FileEncryptAlgo = 0;
            fileInfo.FileEncryptParam = string.Empty;
            fileInfo.EncryptCustomAlgo = string.Empty;
            fileInfo.EncryptCustomAlgoParam = string.Empty;

            fileInfo.Active = 1;//当前文件是有效的

            //本机上传
            fileInfo.UploadIp = @"127.0.0.1";

            #region 文件传输的加密解密相关

            //客户端加密POST的算法
            fileInfo.FormDataEncryptAlgorithm = string.Empty;
            //客户端加密POST的Key
            fileInfo.FormDataEncryptKey = string.Empty;
            //客户端的RSA公钥 用来加密返回给他的信息
            fileInfo.ClientRSAPublicKey = string.Empty;

            #endregion

            // Called at the same point as in the disk helper, after the transfer encryption fields
            // are emptied.
            fileInfo.TryDecryptClientPostData();

            fileInfo.UploadTime = System.DateTime.Now;

            //文件编辑GUID
            fileInfo.EditGUID = System.Guid.NewGuid().ToString().Replace("-", string.Empty);

            //文件ViewGUID
            fileInfo.ViewGUID = System.Guid.NewGuid().ToString().Replace("-", string.Empty);
        }

        /// <summary>
        /// Stream variant: the name comes only from fileName and the size from dataStream.Length,
        /// which needs a seekable stream; a non-seekable one throws NotSupportedException, and the
        /// caller's catch turns that into a failure message.
        /// </summary>
        private static void _getTheStreamFileInfo(Stream dataStream, string fileName, string appNamespace, string extendAttribute, string desc,
            ref ServerFileInfo fileInfo)
        {
            //固定 不是上传临时文件 表示文件上传完毕
            fileInfo.IsUploadTemp = false;
            fileInfo.UploadTempSavePath = string.Empty;
            fileInfo.UploadFinished = 1;

            Random r = new Random();
            fileInfo.RandomPath = r.Next(127).ToString(); //设置在服务器端返回的随机数用来实现相对分散存储的效果

            // Only the last segment is kept, so "a/b/c.png" gives "c.png"; the caller's doc says
            // the extension drives the MIME type.
            fileInfo.OrigenalFileName = System.IO.Path.GetFileName(fileName);

            fileInfo.AppNamespace = string.IsNullOrEmpty(appNamespace) ? ConstDefine.VALRELIO_FS_DEFAULT_APP_NAMESPACE : appNamespace;
            fileInfo.StorageDirID = SelectStorageDirID(fileInfo.AppNamespace);

            fileInfo.CreateTime = System.DateTime.Now.ToOADate();
            fileInfo.ModifyTime = System.DateTime.Now.ToOADate();

            fileInfo.FileSize = dataStream.Length;
            fileInfo.OrigenalFileSize = dataStream.Length;

            fileInfo.FileExtendAttribute = extendAttribute ?? string.Empty;

            fileInfo.FileHash = string.Empty;
            fileInfo.FileSamplingHash = string.Empty;
            fileInfo.FileHashAlgo = string.Empty;

            fileInfo.FileDesc = desc ?? string.Empty;

            fileInfo.FileEncryptAlgo = 0;
            fileInfo.FileEncryptParam = string.Empty;
            fileInfo.EncryptCustomAlgo = string.Empty;
            fileInfo.EncryptCustomAlgoParam = string.Empty;

            fileInfo.Active = 1;//当前文件是有效的

            //本机上传
            fileInfo.UploadIp = @"127.0.0.1";

            #region 文件传输的加密解密相关

            //客户端加密POST的算法
            fileInfo.FormDataEncryptAlgorithm = string.Empty;
            //客户端加密POST的Key
            fileInfo.FormDataEncryptKey = string.Empty;
            //客户端的RSA公钥 用来加密返回给他的信息
            fileInfo.ClientRSAPublicKey = string.Empty;

            #endregion

            fileInfo.TryDecryptClientPostData();

            fileInfo.UploadTime = System.DateTime.Now;

            //文件编辑GUID
            fileInfo.EditGUID = System.Guid.NewGuid().ToString().Replace("-", string.Empty);

            //文件ViewGUID
            fileInfo.ViewGUID = System.Guid.NewGuid().ToString().Replace("-", string.Empty);
        }

        /// <summary>
        /// 添加一个客户端Post的文件
        /// </summary>
        /// <param name="postedFile">上传数据</param>
        /// <param name="appNamespace">应用命名空间</param>
        /// <param name="extendAttribute">文件扩展属性</param>
        /// <param name="desc">文件描述</param>
        /// <param name="failMessage">失败的原因</param>
        /// <returns>添加成功返回新生成的文件信息 失败则返回null</returns>
        public static ServerFileInfo AddHttpPostedFileToValrelioFileSystem(HttpPostedFile postedFile, string appNamespace, string extendAttribute, string desc, out string failMessage)
        {
            // Any exception from ID generation, directory creation, SaveAs or the insert lands in
            // the catch below and becomes a null result with the exception text.
            try
            {
                if (postedFile == null)
                {
                    failMessage = "postedFile 对象为空";
                    return null;
                }

                ServerFileInfo fileInfo = new ServerFileInfo();

                // The ID and name step runs first on the fresh object; a false result stops before
                // anything is written to disk.
                if (!ServerFile.GetNextFileIDAndName(ref fileInfo))
                {
                    failMessage = "无法生成新的文件ID";
                    return null;
                }

                //获取新文件信息
                _getTheHttpPostedFileInfo(postedFile, appNamespace, extendAttribute, desc, ref fileInfo);

                // Directory.CreateDirectory also creates missing parent directories, so a new
                // storage or random subfolder needs no setup.
                string dir = fileInfo.FileSaveDirOnDisk;
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                //直接保存到磁盘		
                postedFile.SaveAs(fileInfo.FileSavePathNameOnDisk);

                ServerFile serverFile = new ServerFile();

                // The bytes are already on disk when the row is inserted; only a result of 0
                // counts as success.
                int rc = serverFile.InsertUploadFileInfo(fileInfo);

                if (rc == 0)
                {
                    failMessage = string.Empty;
                    return fileInfo;
                }
                else
                {
                    failMessage = "无法将文件信息插入数据库";
                    return null;
                }
            }
            catch (Exception e)
            {
                IGTPLog log = VALRELIOLogManager.GetLogger(typeof(FileManager));
                // postedFile is non-null here, because the null case returns inside the try
                // without throwing.
                log.WriteExceptionLog(e, "文件服务,AddHttpPostedFileToValrelioFileSystem exception: FileName=" + postedFile.FileName);
                failMessage = "异常：\r\n" + e.Message;
                return null;
            }
        }

        /// <summary>
        /// 服务是否可用
        /// </summary>
        public static bool ServerInService
        {
            get
            {
                // Development configuration returns true without consulting the access gate.
                if (Configuration.IsDevelopmentEnvioment)
                    return true;
                // Otherwise the file service's well-known code is resolved, and its enabled flag
                // on the current computer decides availability.
                var wks = AccessGate.Api.AccessGateServiceProvider.Instance.GetWellKnownServiceCode(AccessGate.Api.WellKnownService.VALRELIOService_FileService);
                return AccessGate.Api.AccessGateServiceProvider.Instance.GetServiceOnCurrentComputerEnabled(wks);
            }
        }

         /// <summary>
        /// 添加一个Stream数据为GTP文件系统文件
        /// </summary>
        /// <param name="dataStream">数据流</param>
        /// <param name="fileName">文件名 根据文件名后缀来指定Mime</param>
        /// <param name="appNamespace">应用命名空间</param>
        /// <param name="extendAttribute">扩展属性</param>
        /// <param name="desc">描述</param>
        /// <param name="failMessage">失败的原因</param>
        /// <returns>添加成功返回新生成的文件信息 失败则返回null</returns>
        public static ServerFileInfo AddStreamToValrelioFileSystem(Stream dataStream, string fileName, string appNamespace, string extendAttribute, string desc, out string failMessage)
        {
            try
            {
                // Both input checks return null before the ID sequence or storage is touched.
                if (dataStream == null)
                {
                    failMessage = "dataStream 对象为空";
                    return null;
                }

                if (string.IsNullOrEmpty(fileName))
                {
                    failMessage = "fileName 为空";
                    return null;
                }

                ServerFileInfo fileInfo = new ServerFileInfo();

                if (!ServerFile.GetNextFileIDAndName(ref fileInfo))
                {
                    failMessage = "无法生成新的文件ID";
                    return null;
                }

                //获取新文件信息
                _getTheStreamFileInfo(dataStream, fileName, appNamespace, extendAttribute, desc, ref fileInfo);

                string dir = fileInfo.FileSaveDirOnDisk;
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                string fn = fileInfo.FileSavePathNameOnDisk;

                FileStream fs = null;
                try
                {
                    // An existing target is truncated and overwritten, otherwise CreateNew makes
                    // it; FileShare.None keeps other handles out while writing.
                    if (File.Exists(fn))
                        fs = new FileStream(fn, FileMode.Truncate, FileAccess.Write, FileShare.None);
                    else
                        fs = new FileStream(fn, FileMode.CreateNew, FileAccess.Write, FileShare.None);

                    // Rewinding to 0 copies the whole stream whatever its current position, which
                    // again needs a seekable stream.
                    dataStream.Position = 0;
                    dataStream.CopyTo(fs);
                    fs.Flush();
                }
                finally
                {
                    // The finally closes the target even when the copy throws; the exception still
                    // reaches the outer catch.
                    if (fs != null)
                        fs.Close();
                }

                ServerFile serverFile = new ServerFile();

                int rc = serverFile.InsertUploadFileInfo(fileInfo);

                if (rc == 0)
                {
                    failMessage = string.Empty;
                    return fileInfo;
                }
                else
                {
                    failMessage = "无法将文件信息插入数据库";
                    return null;
                }
            }
            catch (Exception e)
            {
                IGTPLog log = VALRELIOLogManager.GetLogger(typeof(FileManager));
                log.WriteExceptionLog(e, "文件服务,AddStreamToValrelioFileSystem exception: fileName=" + fileName);
                failMessage = "异常：\r\n" + e.Message;
                return null;
            }
        }

        /// <summary>
        /// 添加一个磁盘文件为GTP文件系统文件
        /// </summary>
        /// <param name="diskFileFullPathName">磁盘文件全路径</param>
        /// <param name="appNamespace">应用命名空间</param>
        /// <param name="extendAttribute">扩展属性</param>
        /// <param name="desc">描述</param>
        /// <param name="failMessage">失败的原因</param>
        /// <returns>添加成功返回新生成的文件信息 失败则返回null</returns>
        public static ServerFileInfo AddDiskFileToValrelioFileSystem(string diskFileFullPathName, string appNamespace, string extendAttribute, string desc, out string failMessage)
        {
            try
            {
                // Checking up front gives a missing source a specific message instead of an
                // exception text.
                if (!File.Exists(diskFileFullPathName))
                {
                    failMessage = "文件不存在：" + diskFileFullPathName;
                    return null;
                }

                ServerFileInfo fileInfo = new ServerFileInfo();

                if (!ServerFile.GetNextFileIDAndName(ref fileInfo))
                {
                    failMessage = "无法生成新的文件ID";
                    return null;
                }

                //获取新文件信息
                _getTheDiskFileInfo(diskFileFullPathName, appNamespace, extendAttribute, desc, ref fileInfo);

                // File.Copy below uses the two-argument overload, which never overwrites, so an
                // existing target raises an IOException that the catch turns into a failure.
                string dir = fileInfo.FileSaveDirOnDisk;
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                //直接保存到磁盘		
                File.Copy(diskFileFullPathName, fileInfo.FileSavePathNameOnDisk);

                ServerFile serverFile = new ServerFile();

                int rc = serverFile.InsertUploadFileInfo(fileInfo);

                if (rc == 0)
                {
                    failMessage = string.Empty;
                    return fileInfo;
                }
                else
                {
                    failMessage = "无法将文件信息插入数据库";
                    return null;
                }
            }
            catch (Exception e)
            {
                IGTPLog log = VALRELIOLogManager.GetLogger(typeof(FileManager));
                log.WriteExceptionLog(e, "文件服务,AddDiskFileToValrelioFileSystem exception: diskFileFullPathName=" + diskFileFullPathName);
                failMessage = "异常：\r\n" + e.Message;
                return null;
            }
        }

        /// <summary>
        /// 设置文件的有效性
        /// </summary>
        /// <param name="active">有效性</param>
        /// <param name="fileID">fileID</param>
        /// <param name="editGUID">editGUID</param>
        /// <returns></returns>
        public static int SetFileActive(bool active, long fileID, string editGUID)
        {
            // Pass-through to ServerFile: the int returned is whatever UpDateFileActive reports
            // for this ID and edit GUID.
            ServerFile file = new ServerFile();
            return file.UpDateFileActive(active, fileID, editGUID);
        }

        /// <summary>
        /// web.config
        /// </summary>
        internal static Configuration Config
        {
            // Returns the single shared Configuration created by the static field initialiser
            // below.
            get { return _config; }
        }

        #region 加载MimeMaps配置

        /// <summary>
        /// Static fields initialise in textual order, so _config exists before _mimeMaps is built;
        /// an exception inside _getMimeMapsList would fail the type's static initialisation.
        /// </summary>
        private static Configuration _config = new Configuration();

        private static NameValueCollection _mimeMaps = _getMimeMapsList();

        /// <summary>
        /// 获取Mime->Extension列表和反向映射列表
        /// </summary>
        /// <returns></returns>
        private static NameValueCollection _getMimeMapsList()
        {
            // Builds an extension-to-MIME map keyed by lower-case extension: the system XML list
            // loads first, then entries from the optional user XML replace matching keys.
            var map = new System.Collections.Specialized.NameValueCollection();

            var mimeMapsConfigSerializer = new System.Xml.Serialization.XmlSerializer(typeof(List<MimeMap>));

            var defualtMimeMapFileName = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConstDefine.VALRELIO_FS_SYSTEM_MIME_MAP_FILE_PATH);
            // Without the system file the map is returned empty and the user file is not read
            // either.
            if (!System.IO.File.Exists(defualtMimeMapFileName))
                return map;

            var defaultMimeMaps = mimeMapsConfigSerializer.Deserialize(new System.IO.MemoryStream(System.IO.File.ReadAllBytes(defualtMimeMapFileName))) as List<MimeMap>;
            defaultMimeMaps.ForEach(mime =>
            {
                // NameValueCollection.Add appends to an existing key, so an extension listed twice
                // in the system file gets a comma-joined value such as "a/b,c/d".
                map.Add(mime.FileExtension.ToLower(), mime.MimeType);
            });

            var customerMimeMapFileName = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConstDefine.VALRELIO_FS_USER_MIME_MAP_FILE_PATH);
            if (System.IO.File.Exists(customerMimeMapFileName))
            {
                var customMimeMaps = mimeMapsConfigSerializer.Deserialize(new System.IO.MemoryStream(System.IO.File.ReadAllBytes(customerMimeMapFileName))) as List<MimeMap>;
                customMimeMaps.ForEach(mime =>
                {
                    // Remove before Add makes a user entry replace the system one instead of being
                    // appended, e.g. a user ".log" mapping fully replaces any default for ".log".
                    map.Remove(mime.FileExtension.ToLower());
                    map.Add(mime.FileExtension.ToLower(), mime.MimeType);
                });
            }

            return map;
        }

        /// <summary>
        /// Mime->Extension MAP Config
        /// </summary>
        internal static NameValueCollection MimeMaps { get { return _mimeMaps; } }

        #endregion

        /// <summary>
        /// 获取文件属性
        /// </summary>
        /// <param name="fileID"></param>
        /// <param name="getTheFileMd5"></param>
        /// <returns></returns>
        internal static ServerFileInfo GetFileInformation(long fileID, bool getTheFileMd5 = false)
        {
            // Loads the record from ServerFile and always sets ServerFileMD5: the stored file's
            // hash when requested and the file exists, otherwise an empty string.
            var serverFile = new ServerFile();

            var fileInfo = serverFile.GetSingleFileInfo(fileID);

            if (getTheFileMd5)
            {
                string fn = fileInfo.FileSavePathNameOnDisk;

                // Inside this branch the flag is already true, so the outcome depends only on
                // whether the stored file exists.
                if (getTheFileMd5 && File.Exists(fn))
                {
                    // Hashing reads the whole stored file, so requesting it costs a full read.
                    fileInfo.ServerFileMD5 = FileManager.GetFileMD5(fn);
                }
                else
                {
                    fileInfo.ServerFileMD5 = string.Empty;
                }
            }
            else
            {
                fileInfo.ServerFileMD5 = string.Empty;
            }

            return fileInfo;
        }

        /// <summary>
        /// 获取文件的版本信息
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        internal static string GetFileVersionStr(string fileName)
        {
            try
            {
                string ver = FileVersionInfo.GetVersionInfo(fileName).FileVersion;

                if (string.IsNullOrEmpty(ver))
                    return string.Empty;

                ver = ver.Replace(" ", string.Empty);
                ver = ver.Replace(",", ".");

                return ver;
            }
            catch
            {
                // Any failure, e.g. a missing file, yields an empty string, the same as a file
                // without a version.
                return string.Empty;
            }
        }

        /// <summary>
        /// 根据storageId获取在本地服务器的保存文件路径 不能修改数据存储路径 需要移动全部文件太麻烦;
        /// </summary>
        /// <param name="storageId"></param>
        /// <returns></returns>
        internal static string GetStorageDataFilesDirectory(string storageId)
        {
            // The database mapping wins; an empty result falls back to the configured default
            // directory, so the path is non-empty whenever that setting is set.
            string ret = ServerFileStorage.GetDataFilesDirectoryFromDb(storageId);
            if (!string.IsNullOrEmpty(ret))
                return ret;
            //没有找到储存库指向的路径 那么返回默认储存库路径
            return Configuration.FileServerDefaultStorageDataFilesFullDir;
        }

        /// <summary>
        /// 根据应用名获取Storage表中应该使用的StorageID
        /// </summary>
        /// <param name="appNamespace"></param>
        /// <returns></returns>
        internal static string SelectStorageDirID(string appNamespace)
        {
            // The namespace-to-storage lookup falls back to the default storage ID constant when
            // the database has no match.
            string ret = ServerFileStorage.SelectStorageIdByAppNamespaceFromDb(appNamespace);
            if (!string.IsNullOrEmpty(ret))
                return ret;
            return ConstDefine.VALRELIO_FS_FILE_STORAGE_ID_DEFAULT;
        }

        /// <summary>
        /// 得到磁盘剩余空间
        /// </summary>
        /// <param name="dir"></param>
        /// <returns></returns>
        internal static long GetDiskFreeSpace(string dir)
        {
            // UNC paths have no local drive to query and report long.MaxValue, so any free-space
            // comparison against them passes.
            if (dir.StartsWith(@"\\"))
                return long.MaxValue;

            //Win2003以上使用
            string driver = dir.Substring(0, 1);
            // The first character is taken as the drive, e.g. "D:\data\files" gives "D"; DriveInfo
            // accepts a bare letter.
            DriveInfo driverInfo = new DriveInfo(driver);

            return driverInfo.AvailableFreeSpace;
        }

        internal static long GetDiskFreeSpaceByAppNamespace(string appNamespace)
        {
            // Resolves namespace to storage ID to directory, then measures that drive; -1 comes
            // back only when the directory, including the configured fallback, is empty.
            string stgId = SelectStorageDirID(appNamespace);
            string path = GetStorageDataFilesDirectory(stgId);
            if (!string.IsNullOrEmpty(path))
            {
                return GetDiskFreeSpace(path);
            }
            return -1;
        }

        #region NetWork

        /// <summary>
        /// 测试映射网络磁盘
        /// </summary>
        public static void TestNetWorkConnection()
        {
            // Maps the share to drive X: with fixed credentials and writes one line to a text file
            // at its root, or prints the error code when mapping fails.
            string drive = "X:";
            int error = NetworkConnection.Connect(@"\\fileserver.example\T6ShareFileStorage", drive,
                "EXAMPLEDOMAIN\\exampleuser", "<password>");
            if (error == 0)
            {
                // OpenOrCreate does not truncate, so an existing longer file keeps its trailing
                // bytes after the new line.
                FileStream fs = new FileStream(drive + "//123.txt", FileMode.OpenOrCreate);

                using (StreamWriter sw = new StreamWriter(fs))
                {
                    sw.WriteLine("你好呀，成功了");
                    sw.Flush();
                    sw.Close();
                }

                // Closing the StreamWriter already closed fs, so this second Close has no further
                // effect.
                fs.Close();
            }
            else
            {
                Console.WriteLine(error);
            }
            // The drive is unmapped whether or not the mapping succeeded.
            NetworkConnection.Disconnect(drive);
        }

        #endregion

        #region Temp File Handle

        /// <summary>
        /// 得到服务器端的具体目录路径 不检查目录是否存在
        /// </summary>
        /// <param name="pathAtServer">可以使用"\\"与"/"分隔符 路径是相对路径 如果带":"则根据盘符 比如:C\应用路径 这个路径必须是访问范围内的路径</param>
        /// <returns></returns>
        internal static string GetTempFileDirOnDisk(string pathAtServer)
        {
            // With no default storage directory configured, no temp path can be built and null is
            // returned.
            if (!string.IsNullOrEmpty(Configuration.FileServerDefaultStorageDataFilesFullDir))
            {
                //\\ 或者 /
                string tail;
                // A leading ":" selects a named root instead of the temp folder, e.g.
                // ":AppFiles\x\y" names "AppFiles".
                if (pathAtServer.StartsWith(@":"))
                {
                    int sepPos = pathAtServer.IndexOf(@"\");
                    if (sepPos < 0)
                        sepPos = pathAtServer.IndexOf(@"/");
                    // sepPos counts from the start including the colon, so Substring(1, sepPos -
                    // 1) takes the text between ":" and the first separator; with no separator the
                    // whole remainder is the name.
                    string driver = sepPos < 0 ? pathAtServer.Substring(1) : pathAtServer.Substring(1, sepPos - 1);
                    // Allowed names are the configured list plus AppFiles, joined with commas; the
                    // match is a case-insensitive substring search of that string.
                    string list = @"," + (Config[@"GTPFS_UploadTempDirList"] ?? string.Empty) + @",AppFiles,";
                    if (list.ToLower().IndexOf(driver.ToLower()) >= 0)
                    {
                        // The colon is dropped and the remainder, e.g. "AppFiles\x\y", is placed
                        // directly under the storage root.
                        tail = pathAtServer.Substring(1);
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    // Ordinary paths go under the temp subfolder; a rooted pathAtServer makes
                    // Path.Combine discard the prefixes, and the containment check below then
                    // rejects it unless it still lies inside the root.
                    tail = Path.Combine(ConstDefine.VALRELIO_FS_STORAGE_DATAFILES_TEMP, pathAtServer);
                }

                string result = Path.Combine(Configuration.FileServerDefaultStorageDataFilesFullDir, tail);
                // Rejects ".." segments and rooted inputs that resolve outside the storage root.
                if (!_isPathUnderDirectory(result, Configuration.FileServerDefaultStorageDataFilesFullDir))
                    return null;
                return result;
            }
            return null;
        }

        /// <summary>
        /// 判断路径解析后是否位于指定目录之内
        /// </summary>
        /// <param name="path"></param>
        /// <param name="baseDir"></param>
        /// <returns></returns>
        private static bool _isPathUnderDirectory(string path, string baseDir)
        {
            // GetFullPath resolves "." and ".." before both paths get exactly one trailing
            // separator, so "D:\data2\x" is not under "D:\data" and a path equal to the root
            // counts as inside; case is ignored.
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 得到服务器端指定目录的指定文件全路径 不检查目录是否存在
        /// </summary>
        /// <param name="pathAtServer">可以使用"\\"与"/"分隔符 路径是相对路径 如果带":"则根据盘符 比如:C\应用路径 这个路径必须是访问范围内的路径</param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        internal static string GetTempFileFullPathNameOnDisk(string pathAtServer, string fileName)
        {
            // Builds on GetTempFileDirOnDisk and checks the combined name against that directory,
            // so a fileName such as "..\a.txt" or a rooted name gives null.
            string dir = GetTempFileDirOnDisk(pathAtServer);

            if (!string.IsNullOrEmpty(dir))
            {
                string result = Path.Combine(dir, fileName);
                if (!_isPathUnderDirectory(result, dir))
                    return null;
                return result;
            }
            return null;
        }

        #endregion

        #region GetFileInformation

        public static string GetFileViewGUID(long fileID)
        {
            // Reads the record without hashing; an empty string means no record or no view GUID.
            ServerFileInfo fileInfo = GetFileInformation(fileID, false);
            if (fileInfo != null && !string.IsNullOrEmpty(fileInfo.ViewGUID))
                return fileInfo.ViewGUID;
            return string.Empty;
        }

        #endregion

        #region 复制已有文件

        /// <summary>
        /// 复制文件（物理），并且定义新文件的应用命名空间
        /// </summary>
        /// <param name="sourceFileID"></param>
        /// <param name="sourceFileViewGuid"></param>
        /// <param name="newFileAppNamespace"></param>
        /// <param name="newDesc"></param>
        /// <param name="newExtentAttr"></param>
        /// <param name="failMessage"></param>
        /// <returns>新生成的文件信息</returns>
        public static ServerFileInfo PhysicalCopy(long sourceFileID, string sourceFileViewGuid, string newFileAppNamespace,
            string newDesc, string newExtentAttr, out string failMessage)
        {
            // Copies a stored file into a new record: the caller must present the source's view
            // GUID, and the copy gets a new ID, name and GUIDs, plus optionally a new namespace
            // and storage.
            string existFilePathName = "";

            
            ServerFileInfo oldFile;

            try
            {
                oldFile = GetFileInformation(sourceFileID);

                existFilePathName = oldFile.FileSavePathNameOnDisk;

                    // The view GUID serves as the access check; a mismatch returns before any file
                    // or ID is touched.
                    if (oldFile.ViewGUID != sourceFileViewGuid)
                    {
                        failMessage = "无权访问该文件";
                        return null;
                    }

                if (!File.Exists(existFilePathName))
                {
                    failMessage = "文件不存在：" + existFilePathName;
                    return null;
                }

                //新信息
                ServerFileInfo newFile = oldFile;

                // newFile and oldFile are the same object, so every change from here on also shows
                // on oldFile; the source path was captured earlier for that reason.
                if (!ServerFile.GetNextFileIDAndName(ref newFile))
                {
                    failMessage = "无法生成新的文件ID";
                    return null;
                }

                // The server file name is the new name ID followed by the source ID in parentheses
                // and ".z", e.g. source 57 adds "(57).z".
                newFile.ServerFileName = newFile.ServerFileNameID + string.Format("({0}).z", sourceFileID);

                //这两个字段重新生成
                newFile.EditGUID = System.Guid.NewGuid().ToString().Replace("-", string.Empty);
                // Fresh edit and view GUIDs keep the source's tokens from opening the copy.
                newFile.ViewGUID = System.Guid.NewGuid().ToString().Replace("-", string.Empty);

                //固定 不是上传临时文件 表示文件上传完毕
                newFile.UploadFinished = 1;

                //调整应用命名空间 会根据应用命名空间映射到指定的储存仓库
                if (newFile.AppNamespace != newFileAppNamespace)
                {
                    // When the namespace is unchanged this block is skipped and the source's
                    // StorageDirID is kept, so the copy lands in the same storage.
                    newFile.AppNamespace = string.IsNullOrEmpty(newFileAppNamespace) ? ConstDefine.VALRELIO_FS_DEFAULT_APP_NAMESPACE : newFileAppNamespace;
                    // An empty new namespace is stored as "VALRELIO". The storage lookup is made
                    // with the value as passed.
                    newFile.StorageDirID = SelectStorageDirID(newFileAppNamespace);
                }

                //调整描述
                newFile.FileDesc = newDesc;

                //调整扩展属性
                newFile.FileExtendAttribute = newExtentAttr;

                // Description and extended attribute were taken exactly as passed, null included,
                // unlike the add helpers, which store empty strings; the directory then reflects
                // any new storage.
                string dir = newFile.FileSaveDirOnDisk;
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                //保存到磁盘		
                File.Copy(existFilePathName, newFile.FileSavePathNameOnDisk);

                ServerFile file = new ServerFile();

                // File.Copy above never overwrites, so an existing target throws into the catch
                // before this insert runs.
                int rc = file.InsertUploadFileInfo(newFile);

                if (rc == 0)
                {
                    failMessage = string.Empty;
                    return newFile;
                }
                else
                {
                    failMessage = "无法将文件信息插入数据库";
                    return null;
                }
            }
            catch (Exception e)
            {
                IGTPLog log = VALRELIOLogManager.GetLogger(typeof(FileManager));
                log.WriteExceptionLog(e, "文件服务,CopyDiskFileToValrelioFileSystem exception: fileID=" + sourceFileID.ToString());
                failMessage = "异常：\r\n" + e.Message;
                return null;
            }
        }

        #endregion

        #region MD5

        internal static string GetFileMD5(string filePathName)
        {
            // Streams the file through MD5 in 1 MiB blocks and returns 32 upper-case hex digits.
            StringBuilder sb = new StringBuilder(32);

            FileStream fs = new FileStream(filePathName, FileMode.Open, FileAccess.Read, FileShare.Read);

            int blockSize = 1 * 1024 * 1024;
            byte[] buffer = new byte[blockSize];

            MD5CryptoServiceProvider md = new MD5CryptoServiceProvider();
            md.Initialize();

            try
            {
                long pos = 0;
                // Trace for a 2.5 MiB file: two 1 MiB blocks go to TransformBlock, the final 0.5
                // MiB to TransformFinalBlock, and pos then passes the length.
                while (pos < fs.Length)
                {
                    long toRead = blockSize;
                    if (pos + toRead > fs.Length)
                    {
                        toRead = fs.Length - pos;
                    }
                    fs.Read(buffer, 0, Convert.ToInt32(toRead));
                    // Only the block reaching the end of the file is finalised, which Hash
                    // requires before it can be read.
                    if (pos + toRead < fs.Length)
                    {
                        md.TransformBlock(buffer, 0, Convert.ToInt32(toRead), buffer, 0);
                    }
                    else
                    {
                        md.TransformFinalBlock(buffer, 0, Convert.ToInt32(toRead));
                    }
                    pos += blockSize;
                }
                // An empty file skips the loop, so the hash is finalised here over zero bytes,
                // giving the MD5 of empty input.
                if (fs.Length == 0)
                {
                    md.TransformFinalBlock(buffer, 0, 0);
                }
                Byte[] retVal = md.Hash;
                for (int i = 0; i < retVal.Length; i++)
                {
                    // X2 writes each byte as two upper-case hex digits, so 16 bytes give 32
                    // characters.
                    sb.Append(retVal[i].ToString("X2"));
                }
            }
            finally
            {
                // The finally releases the file handle and hash state even when reading throws.
                fs.Close();
                md.Clear();
            }

            return sb.ToString();
        }

        #endregion

        #region 底层服务

        public static string GetFileServiceClientUrls(long fileID, string viewGuid)
        {
            // Delegates to a client from FileServiceClientFactory; the URL is whatever
            // GetDownloadUrl builds from the ID and view GUID.
            var fsService = FileServiceClientFactory.CreateClient();

            string url = fsService.GetDownloadUrl(new DownloadFileParameterInfo()
            {
                Id = fileID,
                ViewGuid = viewGuid
            });

            return url;
        }

        #endregion
    }

    /// <summary>
    /// Mime以及Ext对
    /// </summary>
    [Serializable]
    public class MimeMap
    {
        /// <summary>
        /// These XML attribute names are read from both MIME map files; each entry pairs one
        /// extension with one MIME type.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("fileExtension")]
        public string FileExtension { get; set; }
        [System.Xml.Serialization.XmlAttribute("mimeType")]
        public string MimeType { get; set; }
    }

    /// <summary>
    /// 映射网络磁盘
    /// </summary>
    public class NetworkConnection
    {
        /// <summary>
        /// ANSI entry point of the Windows network API that maps a resource; it returns 0 on
        /// success, otherwise a Win32 error code.
        /// </summary>
        [DllImport("mpr.dll")]
        public static extern int WNetAddConnection2A(NETRESOURCE[] lpNetResource, string lpPassword, string lpUserName, int dwFlags);

        /// <summary>
        /// Cancels a connection by local name; a nonzero fForce drops it even with open files.
        /// </summary>
        [DllImport("mpr.dll")]
        public static extern int WNetCancelConnection2A(string sharename, int dwFlags, int fForce);


        /// <summary>
        /// 连接网络位置
        /// </summary>
        /// <param name="remotePath">远程服务器IP地址</param>
        /// <param name="localPath">本地分区盘符</param>
        /// <returns></returns>
        public static int Connect(string remotePath, string localPath, string username, string password)
        {
            // A one-element array supplies the NETRESOURCE pointer the API expects.
            NETRESOURCE[] ns = new NETRESOURCE[1];
            ns[0].dwScope = RESOURCE_SCOPE.RESOURCE_GLOBALNET;
            ns[0].dwType = RESOURCE_TYPE.RESOURCETYPE_DISK;
            ns[0].dwDisplayType = RESOURCE_DISPLAYTYPE.RESOURCEDISPLAYTYPE_SHARE;
            ns[0].dwUsage = RESOURCE_USAGE.RESOURCEUSAGE_CONNECTABLE;
            ns[0].lpLocalName = localPath;
            ns[0].lpRemoteName = remotePath;


            // Any existing mapping on that local name is removed first so the letter is free; the
            // result of that call is ignored.
            Disconnect(localPath);
            // Passes flag value 1 and hands back the raw error code, where 0 means connected.
            int errorcode = WNetAddConnection2A(ns, password, username, 1);

            return errorcode;
        }


        /// <summary>
        /// 关闭连接
        /// </summary>
        /// <param name="localpath">本地分区盘符</param>
        /// <returns></returns>
        public static int Disconnect(string localpath)
        {
            // Both the flag and force arguments are 1, and the raw API result is returned
            // unchanged.
            return WNetCancelConnection2A(localpath, 1, 1);
        }

    }
}
