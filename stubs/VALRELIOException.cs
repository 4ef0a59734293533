// Stand-in for the maker's VALRELIO.Runtime.Common.VALRELIOException: an error code with its parameters.
using System;

namespace VALRELIO.Runtime.Common
{
    public abstract class VALRELIOException : Exception
    {
        private readonly string _errorCode;
        private readonly object[] _parameters;

        protected VALRELIOException(string errorCode, params object[] parameters)
            : this(null, errorCode, parameters)
        {
        }

        protected VALRELIOException(Exception innerException, string errorCode, params object[] parameters)
            : base(errorCode, innerException)
        {
            _errorCode = errorCode;
            _parameters = parameters ?? new object[0];
        }

        protected abstract string ErrorCodePrefix { get; }

        public override string Message
        {
            get { return ErrorCodePrefix + _errorCode + (_parameters.Length > 0 ? ": " + string.Join(", ", _parameters) : string.Empty); }
        }
    }
}
