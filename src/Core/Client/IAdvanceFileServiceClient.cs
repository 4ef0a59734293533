using System.IO;

namespace VALRELIO.Services.FileService.Core.Client
{
    /// <summary>
    /// 高级文件服务客户端接口
    /// </summary>
    public interface IAdvanceFileServiceClient : IFileServiceClient
    {
        /// <summary>
        /// 直接获取文件流
        /// </summary>
        /// <param name="parameterInfo">参数信息</param>
        /// <returns>文件流</returns>
        Stream DownloadFile(DownloadFileParameterInfo parameterInfo);

        /// <summary>
        /// 将文件直接保存到参数saveToFileName所指向的物理文件
        /// </summary>
        /// <param name="parameterInfo">参数信息</param>
        /// <returns>保存成功：1；保存失败（参数saveToFileName不指向物理文件）：0</returns>
        int DownloadFile(DownloadFileParameterInfo parameterInfo,string saveToFileName);

    }

}
