/*
 * Reads the server's XML upload reply into two read-only IXmlSerializable types. UploadResult
 * takes the status attributes of the current element and, when a data element follows, hands the
 * reader to ResultData, which reads file details from that element's attributes. Writing is
 * unsupported in both. XmlReaderExtensions.GetAttributeValue converts attribute text with the
 * invariant culture and falls back to a default when the attribute is missing or empty.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace VALRELIO.Services.FileService.Core.Client
{
    /// <summary>
    /// 上传文件结果
    /// </summary>
    [XmlRoot("root")]
    public class UploadResult : IXmlSerializable
    {
        private bool _isSuccess;
        private int _errorCode;
        private string _errorMessage;
        /// <summary>
        /// Stays null unless a data element is read or a client assigns it directly.
        /// </summary>
        private ResultData _data;

        /// <summary>
        /// 获取或设置指示上传文件是否成功
        /// </summary>
        public bool IsSuccess { get { return _isSuccess; } set { _isSuccess = value; } }

        /// <summary>
        /// 获取或设置上传错误代码
        /// </summary>
        public int ErrorCode { get { return _errorCode; } set { _errorCode = value; } }

        /// <summary>
        /// 获取或设置上传失败（或警告信息）原因
        /// </summary>
        public string ErrorMessage { get { return _errorMessage; } set { _errorMessage = value; } }

        /// <summary>
        /// 获取或设置上传数据
        /// <para>如果上传失败（IsSuccess=false）此值为null，请勿使用该属性的值</para>
        /// </summary>
        public ResultData Data { get { return _data; } set { _data = value; } }



        #region IXmlSerializable接口实现

        System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            // Ret must be exactly 1 for success; 0, any other number or a missing attribute gives
            // false. Err defaults to 0 and Msg to null.
            _isSuccess = reader.GetAttributeValue<int>("Ret", 0) == 1;
            _errorCode = reader.GetAttributeValue<int>("Err", 0);
            _errorMessage = reader.GetAttributeValue<string>("Msg");

            // ReadToFollowing moves forward in document order to the next element named data, not
            // only to a child. If there is none, the reader ends at end of file and Data is left
            // as it was.
            if (reader.ReadToFollowing("data"))
            {
                _data = new ResultData();
                ((IXmlSerializable)_data).ReadXml(reader);
            }
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            // Only deserialization is supported; serializing this type with XmlSerializer throws.
            throw new NotSupportedException();
        }

        #endregion
    }



    /// <summary>
    /// 表示服务器返回的Data数据
    /// </summary>
    [XmlType("data")]
    public class ResultData : IXmlSerializable
    {
        private long _id;
        private string _editGuid;
        private string _viewGuid;
        private string _serverFileMD5;
        private long _fileSize;
        private string _originalName;
        private DateTime _createTimeUtc;
        private DateTime _modifiedTimeUtc;
        private bool _fileEncrypt;
        private string _fileDesc;
        /// <summary>
        /// FileVerStr has no matching attribute read below, so it stays null after XML
        /// deserialization and is only filled by direct assignment.
        /// </summary>
        private string _fileVerStr;

        /// <summary>
        /// 获取或设置服务器上的文件编号
        /// </summary>
        public long Id { get { return _id; } set { _id = value; } }

        /// <summary>
        /// 获取或设置指定文件的Edit GUID
        /// </summary>
        public string EditGuid { get { return _editGuid; } set { _editGuid = value; } }

        /// <summary>
        /// 获取或设置指定文件的View GUID
        /// </summary>
        public string ViewGuid { get { return _viewGuid; } set { _viewGuid = value; } }

        /// <summary>
        /// 获取或设置指定文件在服务器端生成的MD5
        /// </summary>
        public string ServerFileMD5 { get { return _serverFileMD5; } set { _serverFileMD5 = value; } }

        /// <summary>
        /// 获取或设置指定文件的大小（Byte）
        /// </summary>
        public long FileSize { get { return _fileSize; } set { _fileSize = value; } }

        /// <summary>
        /// 获取或设置指定文件的原始文件名
        /// </summary>
        public string OriginalName { get { return _originalName; } set { _originalName = value; } }

        /// <summary>
        /// 获取或设置指定文件的创建时间
        /// </summary>
        public DateTime CreateTimeUTC { get { return _createTimeUtc; } set { _createTimeUtc = value; } }

        /// <summary>
        /// 获取或设置指定文件的最后修改时间
        /// </summary>
        public DateTime ModifiedTimeUTC { get { return _modifiedTimeUtc; } set { _modifiedTimeUtc = value; } }

        /// <summary>
        /// 获取或设置该文件是否加密保存
        /// </summary>
        public bool FileEncrypt { get { return _fileEncrypt; } set { _fileEncrypt = value; } }

        /// <summary>
        /// 获取或设置该文件描述
        /// </summary>
        public string FileDesc { get { return _fileDesc; } set { _fileDesc = value; } }

        /// <summary>
        /// 获取或设置该文件版本号
        /// </summary>
        public string FileVerStr { get { return _fileVerStr; } set { _fileVerStr = value; } }


        #region IXmlSerializable接口实现

        System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads attributes of the element the reader is positioned on and does not advance the
        /// reader.
        /// </summary>
        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            _id = reader.GetAttributeValue<long>("FileID", 0L);
            _viewGuid = reader.GetAttributeValue<string>("ViewGuid");
            _serverFileMD5 = reader.GetAttributeValue<string>("ServerFileMD5");
            _editGuid = reader.GetAttributeValue<string>("EditGuid");
            _fileSize = reader.GetAttributeValue<long>("FileSize", 0L);
            _originalName = reader.GetAttributeValue<string>("OrigName");
            // Times arrive as OLE Automation doubles. A missing attribute gives FromOADate(0), the
            // OLE base date, and the resulting DateTime has Kind Unspecified despite the UTC
            // property names.
            _createTimeUtc = DateTime.FromOADate(reader.GetAttributeValue<double>("CreateTime", 0));
            _modifiedTimeUtc = DateTime.FromOADate(reader.GetAttributeValue<double>("ModifiedTime", 0));
            // FileEncrypt is true only when the attribute text is 1; any other value or a missing
            // attribute gives false.
            _fileEncrypt = reader.GetAttributeValue<int>("FileEncrypt", 0) == 1;
            _fileDesc = reader.GetAttributeValue<string>("FileDesc");
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            throw new NotSupportedException();
        }

        #endregion
    }


    internal static class XmlReaderExtensions
    {
        /// <summary>
        /// 获取指定属性名称的属性对于的属性值
        /// <para>如果xml属性不存在，则默认为 default(T)</para>
        /// </summary>
        /// <typeparam name="T">属性类型，允许的值为int，double，long，string</typeparam>
        /// <param name="reader">XmlReader实例</param>
        /// <param name="attrName">属性名称</param>
        /// <param name="defaultValue">如果指定的属性不存在，返回该值</param>
        /// <returns></returns>
        internal static T GetAttributeValue<T>(this XmlReader reader, string attrName, T defaultValue = default(T))
        {
            // The indexer returns null for an absent attribute, and an empty value is treated the
            // same, so both yield defaultValue. Otherwise Convert.ChangeType parses with the
            // invariant culture, so CreateTime="1.5" becomes 1.5 whatever the server's locale.
            // Non-numeric text for a numeric T throws FormatException.
            string rt = reader[attrName];
            if (!String.IsNullOrEmpty(rt))
                return (T)Convert.ChangeType(rt, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            else
                return defaultValue;
        }
    }
}
