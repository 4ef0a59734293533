/*
 * Declares what a host system must provide so the file service can list attachment records for a
 * table and key, and move records from a temporary key to the final key.
 */
using System.Collections.Generic;
using VALRELIO.Services.FileService.Core.DAL;

namespace VALRELIO.Services.FileService
{
    /// <summary>
    /// 引用该文件服务的系统需要实现该接口，以使该文件服务支持清理遗留的 在附件表 不存在的附件记录（当附件流水清除任务执行失败时，可能会产生遗留）
    /// </summary>
    public interface IAttachment
    {
        List<ServerFileAttachmentInfo> GetFileAttachmentList(string tableName, string tableKey);

        int UpdateFileAttachmentKey(string tableName, string tempTableKey, string tableKey);
    }
}
