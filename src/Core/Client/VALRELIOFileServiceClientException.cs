/*
 * Client-side error type that reports "FSC" as its error code prefix and passes codes, optional
 * format parameters and an inner exception on to VALRELIOException.
 */
using System;
using VALRELIO.Runtime.Common;

namespace VALRELIO.Services.FileService.Core.Client
{
    public class VALRELIOFileServiceClientException : VALRELIOException
    {
        const string PREFIX = "FSC";


        /// <summary>
        /// The null binds to the params array itself, so the base receives a null array rather than
        /// an array holding null.
        /// </summary>
        public VALRELIOFileServiceClientException(string errorCode) : this(errorCode, null) { }

        public VALRELIOFileServiceClientException(string errorCode, params object[] parameters)
            : base(errorCode, parameters) { }

        public VALRELIOFileServiceClientException(Exception innerException, string errorCode) : base(innerException, errorCode, null) { }

        public VALRELIOFileServiceClientException(Exception innerException, string errorCode, params object[] parameters)
            : base(innerException, errorCode, parameters) { }

        protected override string ErrorCodePrefix
        {
            get { return PREFIX; }
        }
    }
}
