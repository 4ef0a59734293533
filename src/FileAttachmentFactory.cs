/*
 * Hands out IAttachment objects backed by ServerFileAttachment, so callers list attachments and
 * move them to a new table key without touching the DAL directly.
 */
using System.Collections.Generic;
using VALRELIO.Services.FileService.Core.DAL;

namespace VALRELIO.Services.FileService
{
    /// <summary> 
    /// 提供FileAttachmentManager工厂方法
    /// </summary>
    public class FileAttachmentFactoty
    {
        /// <summary>
        /// Each call returns a new AttachmentManager, which keeps no state of its own.
        /// </summary>
        public static IAttachment GetFileAttachment()
        {
            return new AttachmentManager();
        }
    }

    /// <summary>
    /// 文件附件管理
    /// </summary>
    internal class AttachmentManager :IAttachment
    {
        /// <summary>
        /// 获取文件附件信息
        /// </summary>
        /// <param name="tableName">附件关联表名</param>
        /// <param name="tableKey">附件关联表键值</param>
        /// <returns>附件信息列表</returns>
        public List<ServerFileAttachmentInfo> GetFileAttachmentList(string tableName, string tableKey)
        {
            return ServerFileAttachment.GetFileAttachmentInfo(tableName, tableKey);
        }

        /// <summary>
        /// 更新单据ID
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="tempTableKey"></param>
        /// <param name="tableKey"></param>
        /// <returns></returns>
        public int UpdateFileAttachmentKey(string tableName,string tempTableKey,string tableKey)
        {
            // Passes ServerFileAttachment's result straight through: 0 when rows were re-keyed,
            // and -1 when none carried tempTableKey.
            return ServerFileAttachment.UpdateAttachmentTableKey(tableName, tempTableKey, tableKey);
        }
    }
}
