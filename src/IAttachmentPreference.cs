/*
 * Supplies the per-system upload size limit, in bytes, that the file server looks up by section
 * and key.
 */
using VALRELIO.Runtime.Common;

namespace VALRELIO.Services.FileService
{
    /// <summary>
    /// 文件服务器可针对不同系统配置不同的单文件上传大小限制。
    /// GetFileLimitMaxSize（sectionID,key)方法的返回值如果大于0（单位byte)， 则判定为有效，
    /// 文件上传时将一次上传的文件大小与之进行比较，否则不进行比较。
    /// </summary>
    public interface IAttachmentPreference
    {
        long GetFileLimitMaxSize(string sectionID, string key);
    }
}
