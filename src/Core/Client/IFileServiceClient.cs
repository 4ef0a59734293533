using System.Xml.Schema;
using System.Xml.Serialization;

namespace VALRELIO.Services.FileService.Core.Client
{
    /// <summary>
    /// 基本文件服务客户端必须接口
    /// </summary>
    public interface IFileServiceClient
    {

        #region 业务操作

        /// <summary>
        /// 调用文件服务器客户端联通接口
        /// 上传文件
        /// </summary>
        /// <param name="parameterInfo">基本参数信息</param>
        /// <returns>返回上传结果，FileID：上传结束后该文件在服务器端所对应的ID</returns>
        UploadResult UploadFile(UploadFileParameterInfo parameterInfo);

        /// <summary>
        /// 生成下载URL，该URL可展现到浏览器
        /// 获取文件的服务器端下载地址
        /// </summary>
        /// <param name="parameterInfo">参数信息，如果设置了OutFileName参数，下载时将会生成参数所指定的文件名的下载地址</param>
        /// <returns>返回文件的服务器端下载地址</returns>
        string GetDownloadUrl(DownloadFileParameterInfo parameterInfo);


        /// <summary>
        /// 得到文件信息
        /// 获取文件在文件服务器的相关信息
        /// </summary>
        /// <param name="parameterInfo">文件基本信息</param>
        /// <returns>获取文件信息结果</returns>
        GetFileInfoResult GetFileInformation(GetFileInfoParameterInfo parameterInfo);



      
        #endregion


    }
}
