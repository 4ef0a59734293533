using System.Xml.Serialization;

namespace VALRELIO.Services.FileService.Core.Client
{
    /// <summary>
    /// 得到文件信息参数
    /// </summary>
    public class GetFileInfoParameterInfo
    {
        /// <summary>
        /// 文件ID
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// 是否获取服务器上物理文件的MD5码
        /// </summary>
        public bool GetTheDiskFileMD5 { get; set; }

    }
}
