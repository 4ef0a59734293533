namespace VALRELIO.Services.FileService.Core.Client
{
    /// <summary>
    /// 下载服务器文件参数
    /// </summary>
    public class DownloadFileParameterInfo
    {
        /// <summary>
        /// 文件ID
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// 下载校验码
        /// </summary>
        public string ViewGuid { get; set; }

        /// <summary>
        /// 下载完成后是否删除，默认false
        /// </summary>
        public bool DeleteAfterDownload { get; set; }

        /// <summary>
        /// 下载完成后删除时，需校验的修改Guid
        /// </summary>
        public string EditGuid { get; set; }
    }
}
