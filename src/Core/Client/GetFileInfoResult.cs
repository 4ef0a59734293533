/*
 * Carries the outcome of a file-information request, built directly in code or read by
 * XmlSerializer from the information handler's reply through the custom ReadXml; writing it to XML
 * is not supported.
 */
using System;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;

namespace VALRELIO.Services.FileService.Core.Client
{
    /// <summary>
    /// Because the type implements IXmlSerializable, XmlSerializer calls ReadXml instead of using
    /// the XmlElement mappings on the properties.
    /// </summary>
    [XmlRootAttribute(ElementName = "root")]
    public class GetFileInfoResult : IXmlSerializable
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        [XmlElement("isSuccess", typeof(bool))]
        public bool IsSuccess { get { return this._isSuccess; } set { this._isSuccess = value; } }

        [XmlElement("errorCode", typeof(int))]
        public int ErrorCode { get { return this._errorCode; } set { this._errorCode = value; } }

        /// <summary>
        /// 错误信息
        /// </summary>
        [XmlElement("errorMessage", typeof(string))]
        public string ErrorMessage { get { return this._errorMessage; } set { this._errorMessage = value; } }

        [XmlElement("formDataEncryptAlgorithm")]
        public string FormDataEncryptAlgorithm { get { return this._formDataEncryptAlgorithm; } set { this._formDataEncryptAlgorithm = value; } }

        [XmlElement("clientRSAPublicKey", typeof(string))]
        public string ClientRSAPublicKey { get { return this._clientRSAPublicKey; } set { this._clientRSAPublicKey = value; } }

        [XmlElement("formDataEncryptKey", typeof(string))]
        public string FormDataEncryptKey { get { return this._formDataEncryptKey; } set { this._formDataEncryptKey = value; } }

        /// <summary>
        /// 返回的数据集
        /// </summary>
        [XmlElement("data", typeof(ResultData))]
        public ResultData Data { get { return this._data; } set { this._data = value; } }

        #region Private Fields

        private bool _isSuccess;
        private int _errorCode;
        private string _errorMessage;
        private string _formDataEncryptAlgorithm;
        private string _clientRSAPublicKey;
        private string _formDataEncryptKey;

        private ResultData _data;
        #endregion

        #region IXmlSerializable Members

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
        { 
            // Reads attributes of the current element: success only when Ret is exactly "2", so a
            // missing Ret means failure, while Err and Msg fall back to 0 and null. The form-data
            // and RSA key fields are never set here.
            this._isSuccess = ("2" == reader.GetAttributeValue<string>("Ret",null));
            this._errorCode = reader.GetAttributeValue<int>("Err", 0);
            this._errorMessage = reader.GetAttributeValue<string>("Msg", null);

            // ReadToFollowing moves forward to the next element named data at any depth; when
            // there is none, Data stays null.
            if (reader.ReadToFollowing("data"))
            {
                this._data = new ResultData();
                (this._data as IXmlSerializable).ReadXml(reader);
            }

        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            // Serializing an instance always throws.
            throw new NotSupportedException();
        }
        #endregion
    }
}
