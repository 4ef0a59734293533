/*
 * Defines the string error codes used by the file service client. Each code is a six-digit number
 * and an upper-case name joined by '$', so splitting on '$' gives the number and the name.
 */
using System.Web;
using VALRELIO.Runtime.Common;
using VALRELIO.Services.FileService;

namespace VALRELIO.Services.FileService.Core.Client
{
    public static class VALRELIOFileServiceClientErrorCode
    {
        public const string NOT_FOUND_ALIVE_FILE_SERVICE = "000001$NOT_FOUND_ALIVE_FILE_SERVICE";
        public const string STREAM_IS_NULL_AND_FILE_NOT_EXIST = "000002$STREAM_IS_NULL_AND_FILE_NOT_EXIST";
        public const string INVALID_SERVICE_ADDRESS = "000003$INVALID_SERVICE_ADDRESS";
        public const string FILE_ID_NOT_EXIST = "000004$FILE_ID_NOT_EXIST";
        public const string FILE_ALREADY_EXIST = "000005$FILE_ALREADY_EXIST";
        public const string FILE_CAN_NOT_DECRYPT = "000006$FILE_CAN_NOT_DECRYPT";
    }
}
