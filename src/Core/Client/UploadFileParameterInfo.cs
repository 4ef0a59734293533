using System.IO;

namespace VALRELIO.Services.FileService.Core.Client
{
    /// <summary>
    /// 文件上传参数类
    /// </summary>
    public class UploadFileParameterInfo
    {
        /// <summary>
        /// 表单中文件上传字段的字段名 (本地端调用的时候，此参数不可使用)
        /// </summary>
        public string FieldName { get; set; }

        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// 源文件流
        /// </summary>
        public Stream Stream { get; set; }

        /// <summary>
        /// 当前文件所属的应用命名空间，用于从配置中确定文件存储路径
        /// </summary>
        public string AppNamespace { get; set; }
        /// <summary>
        /// 文件属性
        /// <para>格式：文件属性=属性1:属性值1,属性2:属性值2,...,属性n:属性值n; </para>
        /// <para>例如，如果要设置文件的extent_attribute字段，需要设置。extent_attribute=field:msg_body,docid:1000，那么相应的FileExtentAttribut需要设置为“field:msg_body,docid:1000”，其中field和docid对应extent_attribute字段的两个属性。</para>
        /// <para>注意：内部使用了,和:进行了分割，因此不允许出现逗号和冒号另外的用法，例如字符串类型的字段不允许出现,和:</para>
        /// </summary>
        public string FileExtentAttribute { get; set; }

        /// <summary>
        /// 文件描述
        /// </summary>
        public string FileDesc { get; set; }
    }
}
