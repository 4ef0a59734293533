namespace VALRELIO.Services.FileService
{
    /// <summary>
    /// 文件服务常量定义
    /// </summary>
    public class ConstDefine
    {
        /// <summary>
        /// GTP存储配置文件名（内容：XML格式）
        /// </summary>
        public const string VALRELIO_CONFIG_FILENAME = "valrelio.config";

        /// <summary>
        /// 配置:app命名空间,默认的app命名空间
        /// </summary>
        public const string VALRELIO_FS_DEFAULT_APP_NAMESPACE = "VALRELIO";

        /// <summary>
        /// GTP存储：文件存储ID 配置的子节点ID--默认
        /// </summary>
        public const string VALRELIO_FS_FILE_STORAGE_ID_DEFAULT = "default";

        /// <summary>
        /// GTP存储：文件存储根节点
        /// </summary>
        public const string VALRELIO_FS_STORAGE = "FileStorage";

        /// <summary>
        /// GTP存储：文件存储子目录(repositoryRoot目录下)
        /// </summary>
        public const string VALRELIO_FS_STORAGE_RELATIVE_DIR = @"data\valrelio-default\FileStorage";
        /// <summary>
        /// GTP存储：文件存储子目录，文件存储目录【FileStorage\DataFiles】文件物理保存目，过期不自动清理！
        /// </summary>
        public const string VALRELIO_FS_STORAGE_DATAFILES = "DataFiles";

        /// <summary>
        /// GTP存储：文件存储子目录，文件存储目录【FileStorage\Temp】临时文件上传目录，过期超过X小时自动清埋
        /// </summary>
        public const string VALRELIO_FS_STORAGE_DATAFILES_TEMP = "Temp";

        /// <summary>
        /// GTP存储：文件存储子目录，文件存储目录【FileStorage\AppFiles】忽略文件归属应用命名空间时200上传下载使用的存放目录
        /// </summary>
        public const string VALRELIO_FS_STORAGE_DATAFILES_APPFILES = "AppFiles";




        /// <summary>
        /// MIME表文件路径：系统资源目录下，非WEB目录
        /// </summary>

        public const string VALRELIO_FS_SYSTEM_MIME_MAP_FILE_PATH = @"Bin\Resource\System\VALRELIO.Services.FileService.MimeMaps.xml";
        /// <summary>
        /// MIME表文件路径：用户自定义目录下，非WEB目录
        /// </summary>
        public const string VALRELIO_FS_USER_MIME_MAP_FILE_PATH = @"Bin\Resource\User\VALRELIO.Services.FileService.MimeMaps.xml";


        /// <summary>
        /// 配置   表单数据的数据加密算法:RSA+3DES
        /// </summary>
        public const string VALRELIO_FS_FORM_DATA_ENCRYPT_ALGORITHM_RSA3DES = "RSA3DES";

        /// <summary>
        /// 1 操作 上传文件 （new HttpWebRequest+HttpPost字节流上传）
        /// </summary>
        public const string Act_UploadFile = "1";
        /// <summary>
        /// 2 操作 取文件信息  
        /// </summary>
        public const string Act_GetPlatFileInfo = "2";
        /// <summary>
        /// 3 操作 物理删除文件
        /// </summary>
        public const string Act_DeleteFile = "3";
        /// <summary>
        /// 4 操作 完成上传下一个部分
        /// </summary>
        public const string Act_UploadNextPart = "4";
        /// <summary>
        /// 8 操作 发送服务端命令
        /// </summary>
        public const string Act_SendCommand = "8";

        /// <summary>
        /// 操作 下载文件的权限验证Key
        /// </summary>
        public const string Act_UrlDownload_GetKey = "9";

        /// <summary>
        /// 上传文件操作准备（form表单上传的前期操作）
        /// </summary>
        public const string Act_PrepareUpload = "10";
        /// <summary>
        /// 浏览器中直接上传操作，只用于测试
        /// </summary>
        public const string Act_BrowserUpload = "11";
        /// <summary>
        /// 浏览器中直接上传操作准备阶段，只用于测试
        /// </summary>
        public const string Act_PrepareBrowserUpload = "12";
        /// <summary>
        /// URL下载操作准备阶段
        /// </summary>
        public const string Act_UrlDownload_GetRndStr = "13";

        /// <summary>
        /// UrlDownload文件或直接取临时目录文件下载
        /// </summary>
        public const string Act_DownloadTemp_GetRndStr = "14";
        /// <summary>
        /// UrlDownload文件或直接取临时目录文件下载
        /// </summary>
        public const string Act_DownloadTemp_GetKey = "15";

        /// <summary>
        /// 操作 物理复制文件
        /// </summary>
        public const string Act_PhysicalCopy = "16";
        /// <summary>
        /// 操作 获取文件信息
        /// </summary>
        public const string Act_GetPlatFileInfo_GetRndStr = "17";

        /// <summary>
        /// 操作获取一个文件内容的URL，用于从URL下载文件到本地
        /// </summary>
        public const string Act_UrlDownload_GetUrl = "18";

        #region
        /// <summary>
        /// Cookies:请求Cookie：服务端GUID
        /// </summary>
        public const string REQUEST_COOKIE_ServerGUID = "ServerGUID";
        /// <summary>
        /// Cookies:请求Cookie：授权密钥
        /// </summary>
        public const string REQUEST_COOKIE_AuthorizeKey = "AuthorizeKey";
        /// <summary>
        /// Cookies请求Cookie：语言ID
        /// </summary>
        public const string REQUEST_COOKIE_LanguageID = "LanguageID";

        /// <summary>
        /// 响应Cookie：客户端URL
        /// </summary>
        public const string REPONSE_COOKIE_ClientRequestUrl = "ClientRequestUrl";
        /// <summary>
        /// 响应Cookie：文件服务器GUID是否已验证
        /// </summary>
        public const string REPONSE_COOKIE_FileServerGuidValidated = "FileServerGuidValidated";

        /// <summary>
        /// 响应XML：文件服务器使用的文件加密算法 
        /// </summary>
        public const string REPONSE_CONFIG_UPLOAD_ENCRYPT_ALGORITHM_FIELD = "EncryptAlgorithm";

        /// <summary>
        /// 响应Cookie：文件服务器使用的文件加密算法，对于此算法需要客户端加密文件 
        /// </summary>
        public const string REPONSE_COOKIE_UPLOAD_ENCRYPT_ALGORITHM_CONFIG_FIELD = "EncryptAlgorithmConfig";

        #endregion

        #region 文件加密算法定义  //配置FileServerCfg.xml节点：ClientFileEncryptAlgorithm

        /// <summary>
        /// 文件加密算法：不加密
        /// </summary>
        public const int ALGORITHM_NULL = 0;

        /// <summary>
        /// 文件加密算法：随机数（t5） AES加密，
        /// </summary>
        public const int ALGORITHM_RANDOM_NUMBER_T5 = 5000;
        /// <summary>
        /// 文件加密算法：随机数（t5） 参数使用当前t5的配置。
        /// </summary>
        public const string ALGORITHM_RANDOM_NUMBER_T5_CONFIG = "";

        /// <summary>
        /// 文件加密算法：自定义1
        /// </summary>
        public const int ALGORITHM_RANDOM_NUMBER = 6001;

        /// <summary>
        /// 对于加密算法6001，使用文件名：0
        /// </summary>
        public const string ALGORITHM_RANDOM_NUMBER_CONFIG_USE_FILE_NAME = "0";


        /// <summary>
        /// 对于加密算法6001，使用随机KEY：1
        /// </summary>
        public const string ALGORITHM_RANDOM_NUMBER_CONFIG_USE_RANDOM_KEY = "1";


        /// <summary>
        /// 文件加密算法：自定义2
        /// </summary> 
        public const int ALGORITHM_CUSTOM_PLUGIN = 6002;
        /// <summary>
        /// 文件加密算法 ：自定义2 ，参数
        /// </summary>
        public const string ALGORITHM_CUSTOM_PLUGIN_CONFIG = "";
        
        #endregion

    }
}
