/*
 * Resolves the file server's settings: app-setting lookups, the download permission key algorithm,
 * whether the process runs in a development or production layout, storage directories, the web
 * root URL, and a server GUID. Most values are computed on first read and kept in static fields.
 * IsDevelopmentEnvioment drives the other getters. The storage directory getters build on one
 * another: base storage, then data files, then temp. In production, the web root URL comes from
 * the access gate's list of open FileService instances, not from local config.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Web;
using VALRELIO.Services.AccessGate.Api;

namespace VALRELIO.Services.FileService
{
    public class Configuration
    {
        /// <summary>
        /// A shared instance, so the instance indexer can be used as Configuration.Settings[key].
        /// </summary>
        public static Configuration Settings = new Configuration();

        /// <summary>
        /// Public, so it can be assigned from outside. FileServerDefaultStorageFullDir computes a
        /// value only while this is null or empty.
        /// </summary>
        public static string _fileServerDefaultStorageFullDir = null;
        /// <summary>
        /// Key: "GTPFS_FileServer_DownloadPermissionKeyAlgo", really important, can NOT be modified easily.
        /// </summary>
        public static string _fileServerDownloadPermissionKeyAlgo = null;

        public string this[string configkey]
        {
            get
            {
                return _getFileConfigValue(configkey);
            }
        }

        /// <summary>
        /// A missing key gives an empty string, never null, so callers can test with IsNullOrEmpty.
        /// </summary>
        private static String _getFileConfigValue(string configkey)
        {
            // web.config & app.config --> ConfigurationManager.AppSettings
            return ConfigurationManager.AppSettings[configkey] ?? "";
        }

        /// <summary>
        /// 文件在本地存储的加密算法
        /// ALGORITHM_UPLOAD_3DES_FILE_CONTENTS_Z
        /// </summary>
        public static int UploadEncryptAlgorithm
        {
            get
            {
                return ConstDefine.ALGORITHM_RANDOM_NUMBER;
            }
        }
        /// <summary>
        /// 文件在本地存储的加密算法，目前系统固定为"0"
        /// </summary>
        public static string UploadEncryptAlgorithmConfig
        {
            get
            {
                return ConstDefine.ALGORITHM_RANDOM_NUMBER_CONFIG_USE_FILE_NAME;
            }
        }
        /// <summary>
        /// KEY: GTPFS_FileServer_DownloadPermissionKeyAlgo, 
        /// 文件下载权限校验KEY算法（客户端用什么算法生成KEY，此KEY将与服务端生成的KEY比对）
        /// 校验KEY算法 0602国际生产 0600国内开发
        /// ALGORITHM_DOWNLOAD_KEY_IS_MD5_FILE_GUID = 600; 文件下载权限校验KEY,
        /// 算法-0600: MD5(系统INTI－GUID+文件ID+RANDOM)
        /// ALGORITHM_DOWNLOAD_KEY_IS_MD5_GMCert = 602; 文件下载权限校验KEY,
        /// 算法-0602: MD5(GMCert)
        /// </summary>
        public static string FileServerDownloadPermissionKeyAlgo
        {
            get
            {
                // Computed on the first read and then fixed for the life of the process. Changing
                // the app setting afterwards has no effect until a restart.
                if (_fileServerDownloadPermissionKeyAlgo == null)
                {
                    // "0600" for development environment.
                    // "0602" for production environment.
                    if (IsDevelopmentEnvioment)
                    {
                        // on Development environment
                        _fileServerDownloadPermissionKeyAlgo = Permission.PERMISSION_ALGO_DEBUG;
                    }
                    else
                    {
                        // on Production environment
                        _fileServerDownloadPermissionKeyAlgo = _getFileConfigValue("GTPFS_FileServer_DownloadPermissionKeyAlgo");
                        // An unset or empty production setting falls back to the forms-auth
                        // algorithm constant.
                        if (string.IsNullOrEmpty(_fileServerDownloadPermissionKeyAlgo))
                        {
                            _fileServerDownloadPermissionKeyAlgo = Permission.PERMISSION_ALGO_FORMS_ATUH;
                        }
                    }
                }
                return _fileServerDownloadPermissionKeyAlgo;
            }
        }

        private static bool? _isDevelopmentEnvioment = default(bool?);
        public static bool IsDevelopmentEnvioment
        {
            get
            {
                if (_isDevelopmentEnvioment == null)
                {
                    // Starts as development. Only the production-layout check below can switch it
                    // to false.
                    bool isDevelopmentEnvioment = true;
                    string value = ConfigurationManager.AppSettings["VALRELIODevelopmentEnvioment"] ?? string.Empty;
                    // The comparisons ignore case for "true" and "yes". "1" matches only exactly.
                    // Any match is cached and returned at once, skipping the disk check.
                    if (
                        value.ToLower() == "true"
                        || value.ToUpper() == "1"
                        || value.ToLower() == "yes"
                        )
                    {
                        // on Development environment
                        _isDevelopmentEnvioment = true;
                        return true;
                    }
                    string theFileStorageDirectoryOnProductionEnv = null;
                    DirectoryInfo pathVALRELIOData = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                    if (pathVALRELIOData.Exists && pathVALRELIOData.Parent != null
                        && pathVALRELIOData.Parent.Parent != null
                        && pathVALRELIOData.Parent.Parent.Parent != null)
                    {
                        // The install home is taken to be three directory levels above the
                        // application base directory.
                        DirectoryInfo pathVALRELIOHome = pathVALRELIOData.Parent.Parent.Parent;
                        string filePathVALRELIOConfig = Path.Combine(pathVALRELIOHome.FullName, ConstDefine.VALRELIO_CONFIG_FILENAME);
                        theFileStorageDirectoryOnProductionEnv = Path.Combine(pathVALRELIOHome.FullName, ConstDefine.VALRELIO_FS_STORAGE_RELATIVE_DIR);
                        // Production needs both the storage directory and the config file to exist
                        // under that home. If either is missing, the process counts as
                        // development.
                        if (Directory.Exists(theFileStorageDirectoryOnProductionEnv) && File.Exists(filePathVALRELIOConfig))
                        {
                            // on Production environment," AND "is a Pre- installed system."
                            isDevelopmentEnvioment = false;
                        }
                    }
                    _isDevelopmentEnvioment = isDevelopmentEnvioment;
                }
                return _isDevelopmentEnvioment.Value;
            }
        }

        public static string FileServerDefaultStorageFullDir
        {
            get
            {
                if (string.IsNullOrEmpty(_fileServerDefaultStorageFullDir))
                {
                    // Production is reported only after the three-parent check above passed, so
                    // the Parent chain here is not null.
                    if (!IsDevelopmentEnvioment)
                    {
                        // on Production environment
                        DirectoryInfo pathVALRELIOData = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                        DirectoryInfo pathVALRELIOHome = pathVALRELIOData.Parent.Parent.Parent;
                        _fileServerDefaultStorageFullDir = Path.Combine(pathVALRELIOHome.FullName, ConstDefine.VALRELIO_FS_STORAGE_RELATIVE_DIR);
                    }
                    else
                    {
                        // on Development environment
                        _fileServerDefaultStorageFullDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConstDefine.VALRELIO_FS_STORAGE);
                    }
                }
                return _fileServerDefaultStorageFullDir;
            }
        }

        private static string _fileServerDefaultStorageDataFilesFullDir = null;
        public static string FileServerDefaultStorageDataFilesFullDir
        {
            get
            {
                // Stays null if no base storage directory can be found; the next read then tries
                // again.
                if (_fileServerDefaultStorageDataFilesFullDir == null
                    && !string.IsNullOrEmpty(FileServerDefaultStorageFullDir))
                {
                    _fileServerDefaultStorageDataFilesFullDir = Path.Combine(FileServerDefaultStorageFullDir
                    , ConstDefine.VALRELIO_FS_STORAGE_DATAFILES);
                }
                return _fileServerDefaultStorageDataFilesFullDir;
            }
        }
        private static string _fileServerDefaultStorageDataFilesTempFullDir = null;
        public static string FileServerDefaultStorageDataFilesTempFullDir
        {
            get
            {
                // Depends on the data-files directory, so a null there leaves this null too.
                if (_fileServerDefaultStorageDataFilesTempFullDir == null
                    && !string.IsNullOrEmpty(FileServerDefaultStorageDataFilesFullDir))
                {
                    _fileServerDefaultStorageDataFilesTempFullDir = Path.Combine(FileServerDefaultStorageDataFilesFullDir
                    , ConstDefine.VALRELIO_FS_STORAGE_DATAFILES_TEMP);
                }
                return _fileServerDefaultStorageDataFilesTempFullDir;
            }
        }

        public static string GetCurrentWebServerRootUrl()
        {
            HttpContext context = HttpContext.Current;
            if (context == null)
            {
                return null;
            }
            string webServerRootUrl = string.Format("{0}://{1}{2}{3}", 
                context.Request.Url.Scheme, 
                context.Request.Url.Host,
                (context.Request.Url.Port == 80) ? "" : ":" + context.Request.Url.Port, 
                context.Request.ApplicationPath);

            // Appends a slash only when it is missing; a root application path of "/" already ends
            // in one.
            if (!webServerRootUrl.EndsWith("/"))
            {
                webServerRootUrl += "/";
            }
            return webServerRootUrl;
        }
        private static string _fileServerFullWebRootURL = null;
        public static string FileServerFullWebRootURL
        {
            get
            {
                // Development reads the setting on every call and never caches. When the setting
                // is empty it falls back to the current request's URL, which is null outside a
                // request.
                if (IsDevelopmentEnvioment)
                {
                    // 开发环境，优先使用 web.config 配置文件中设置的web根路径，
                    // 如果没有设置，自动获取当前网站服务器根路径
                    // only development environment
                    string fileServerFullWebRootURL = ConfigurationManager.AppSettings["GTPFS_FileServer_WebRootURL"];
                    if (string.IsNullOrEmpty(fileServerFullWebRootURL))
                    {
                        fileServerFullWebRootURL = GetCurrentWebServerRootUrl();
                    }
                    return fileServerFullWebRootURL;
                }
                // Production asks the access gate only while nothing is cached. The address of the
                // first open instance is kept for later calls.
                if (string.IsNullOrEmpty(_fileServerFullWebRootURL))
                {
                    // 向GTP Access Gate查询文件服务器的根路径
                    string wellKnownServiceCode = AccessGateServiceProvider.Instance.GetWellKnownServiceCode(WellKnownService.FileService);
                    List<IMServiceComputer> listWellKnowServiceInstances
                        = AccessGateServiceProvider.Instance.GetServiceComputerList(wellKnownServiceCode);
                    foreach (IMServiceComputer eachServiceInstance in listWellKnowServiceInstances)
                    {
                        if (eachServiceInstance.IsOpen)
                        {
                            _fileServerFullWebRootURL = eachServiceInstance.InstanceAddress;
                            return _fileServerFullWebRootURL;
                        }
                    }
                }
                // Null when no listed instance is open. The next call then queries the access gate
                // again.
                return _fileServerFullWebRootURL; 
            }
        }
        private static string _getFileServerGUID()
        {
            // Without a PlatId, a fresh random GUID is used, so the value differs on every process
            // start.
            if (AccessGateServiceProvider.Instance.PlatId != null)
            {
                return AccessGateServiceProvider.Instance.PlatId.ToString();
            }
            // 如果无法通过Account Gate得当PlatId, 返回Guid.NewGuid().ToString();
            return Guid.NewGuid().ToString();
        }
        /// <summary>
        /// Set once, when the type is initialized.
        /// </summary>
        public static string _fileServerGUID = _getFileServerGUID();
        public static string FileServerGUID { get { return _fileServerGUID; } }
        /// <summary>
        /// Validate the GUID
        /// </summary>
        public static bool ValidateFileServerGUID(string guidFromClient)
        {
            // Compares without regard to case. guidFromClient must be non-null, or ToUpper throws.
            return FileServerGUID.ToUpper() == guidFromClient.ToUpper();
        }
    }
}
