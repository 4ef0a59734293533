using System.Xml.Schema;
using System.Xml.Serialization;

namespace VALRELIO.Services.FileService.Core.Client
{
    public interface IFileServiceClient
    {

        #region 业务操作

        /// <summary>
        /// 调用文件服务器客户端联通接口
        /// 上传文件
        /// </summary>
        UploadResult UploadFile(UploadFileParameterInfo parameterInfo);

        /// <summary>
        /// 生成下载URL，该URL可展现到浏览器
        /// </summary>
        string GetDownloadUrl(DownloadFileParameterInfo parameterInfo);


        /// <summary>
        /// 得到文件信息
        /// </summary>
        GetFileInfoResult GetFileInformation(GetFileInfoParameterInfo parameterInfo);



      
        #endregion


    }
}
