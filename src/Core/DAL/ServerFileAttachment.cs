/*
 * Stores and reads rows of T_FS_ATTACHMENT, each linking a stored file ID to a record identified
 * by a table name and a table key. Every method builds parameterised SQL and runs it through
 * LiteDB. Writes report 0 when the reported affected-row count is positive and -1 otherwise. Table
 * names are upper-cased on every insert, update, delete and query, so a caller may pass them in
 * any case. Reads map rows into ServerFileAttachmentInfo through the shared GetInfoByReader
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Data;
using VALRELIO.Runtime.Common;
using VALRELIO.Services.GSqlWraper;

namespace VALRELIO.Services.FileService.Core.DAL
{
    /// <summary>
    /// One attachment row as written by InsertFileAttachment and read back by GetInfoByReader;
    /// TableName holds the upper-cased form once it has been stored.
    /// </summary>
    public class ServerFileAttachmentInfo
    {
        #region 属性

        /// <summary>
        ///文件归属表名
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// 文件归属表键
        /// </summary>
        public string TableKey { get; set; }

        /// <summary>
        /// 附件关系ID
        /// </summary>
        public Int64 ID { get; set; }

        /// <summary>
        /// 文件ID
        /// </summary>
        public Int64 FileID { get; set; }

        /// <summary>
        /// 文件归属应用
        /// </summary>
        public string AppNamespace { get; set; }

        /// <summary>
        /// 文件大小
        /// </summary>
        public Int64 FileSize { get; set; }

        /// <summary>
        /// 文件描述
        /// </summary>
        public string FileDesc { get; set; }

        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// 文件附件视图权限guid
        /// </summary>
        public string ViewGUID { get; set; }
        /// <summary>
        /// 文件附件修改权限guid
        /// </summary>
        public string EditGUID { get; set; }
        #endregion
    }



    public class ServerFileAttachment
    {
        #region 删除文件合同信息

        /// <summary>
        /// Removes the one link between fileID and the record named by tableName and tableKey. It
        /// returns -1 when nothing matched, for example when that link was already deleted, and 0
        /// otherwise. A null tableName throws from ToUpper before any SQL runs.
        /// </summary>
        public static int DeleteFileAttachment(string tableName, string tableKey, long fileID)
        {
            string sql = "DELETE FROM T_FS_ATTACHMENT "
                         + " WHERE  F_FILE_ID=:F_FILE_ID AND F_TABLE_NAME=:F_TABLE_NAME AND F_TABLE_KEY=:F_TABLE_KEY ";

            int result = LiteDB.ExecuteNonQuery(sql, p =>
                                                         {
                                                             p.AddWithValue("F_FILE_ID", DbType.Int64, fileID);
                                                             // Upper-cased to match the form that
                                                             // InsertFileAttachment stores.
                                                             p.AddWithValue("F_TABLE_NAME", DbType.String, tableName.ToUpper());
                                                             p.AddWithValue("F_TABLE_KEY", DbType.String, tableKey);
                                                         });
            // A zero count, meaning no matching row, is reported as -1 the same way as any
            // non-positive count.
            if (result <= 0) return -1;
            else
                return 0;
        }

        #endregion

        #region 插入附件信息

        /// <summary>
        /// Sequence name passed to SequenceGenerator.Default; each insert draws its next value for
        /// F_ID.
        /// </summary>
        private const string SEQUENCE_ATTACHMENT_ID = "VALRELIO.Services.FileService.Attachment.ID";

        /// <summary>
        /// 插入文件附件信息
        /// </summary>
        /// <returns></returns>
        public static int InsertFileAttachment(ServerFileAttachmentInfo info)
        {
            // The column list must stay paired with the value list below; each :name is bound by
            // one AddWithValue in the callback.
            string sql = "INSERT T_FS_ATTACHMENT (F_ID,F_TABLE_NAME,F_TABLE_KEY,F_FILE_ID,F_VIEW_GUID,F_EDIT_GUID,"
                         + "F_FILE_ORIGINAL_NAME,"
                         + "F_FILE_SIZE,F_FILE_DESC,F_APP_NAMESPACE) "
                         + " VALUES "
                         + "(:F_ID,:F_TABLE_NAME,:F_TABLE_KEY,"
                         + ":F_FILE_ID,:F_VIEW_GUID,:F_EDIT_GUID,"
                         +":F_FILE_ORIGINAL_NAME,"
                         + ":F_FILE_SIZE,:F_FILE_DESC,:F_APP_NAMESPACE)";

            int result = LiteDB.ExecuteNonQuery(sql, p => 
                                                        {
                                                            // The key is taken from the sequence inside the
                                                            // parameter callback, so a new number is drawn each
                                                            // time this insert is prepared, and info.ID is not
                                                            // read.
                                                            p.AddWithValue("F_ID", DbType.Int64, SequenceGenerator.Default.GetNextSequence(SEQUENCE_ATTACHMENT_ID));

                                                            p.AddWithValue("F_FILE_ID", DbType.Int64, info.FileID);
                                                            // Stored upper-cased so that the lookups, updates
                                                            // and deletes, which all upper-case their tableName,
                                                            // find this row.
                                                            p.AddWithValue("F_TABLE_NAME", DbType.String, info.TableName.ToUpper());
                                                            p.AddWithValue("F_TABLE_KEY", DbType.String, info.TableKey);
                                                            p.AddWithValue("F_FILE_SIZE", DbType.Int64, info.FileSize);
                                                            p.AddWithValue("F_FILE_DESC", DbType.String, info.FileDesc);
                                                            p.AddWithValue("F_FILE_ORIGINAL_NAME", DbType.String, info.FileName);
                                                            p.AddWithValue("F_VIEW_GUID", DbType.String, info.ViewGUID);
                                                            p.AddWithValue("F_EDIT_GUID", DbType.String, info.EditGUID);
                                                            p.AddWithValue("F_APP_NAMESPACE", DbType.String, info.AppNamespace);
                                                        });

            if (result <= 0) return -1;
            else
                return 0;
        }
        /// <summary>
        /// 更新F_TABLE_KEY字段值
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="oldTableKey"></param>
        /// <param name="newTableKey"></param>
        /// <returns></returns>
        public static int UpdateAttachmentTableKey(string tableName, string oldTableKey, string newTableKey)
        {
            // Moves every attachment of tableName from oldTableKey to newTableKey, for example
            // from a temporary key used before a record gets its real key. Rows under other table
            // names are left alone.
            string sql = "UPDATE T_FS_ATTACHMENT SET F_TABLE_KEY=:F_NEW_TABLE_KEY WHERE  F_TABLE_NAME=:F_TABLE_NAME AND F_TABLE_KEY=:F_TABLE_KEY";
           
            int result = LiteDB.ExecuteNonQuery(sql,p => 
                                                        {
                                                            // A null new key is stored as an empty string. The
                                                            // old key is bound as given.
                                                            p.AddWithValue("F_NEW_TABLE_KEY", DbType.String, newTableKey ?? string.Empty);
                                                            p.AddWithValue("F_TABLE_NAME", DbType.String, tableName.ToUpper());
                                                            p.AddWithValue("F_TABLE_KEY", DbType.String, oldTableKey);
                                                        });

            // -1 means no row carried oldTableKey under that table name.
            if (result <= 0) return -1;
            else
                return 0;
        }

        #endregion

        #region 更新附件表合同

        /// <summary>
        /// Sets the description both on the attachment link and on the T_FS_FILE row of the same
        /// file.
        /// </summary>
        public static int UpdateFileAttachment(string tableName, string tableKey, long fileID, string fileDesc)
        {
            string sql = "UPDATE T_FS_ATTACHMENT SET F_FILE_DESC=:F_FILE_DESC WHERE F_FILE_ID=:F_FILE_ID AND F_TABLE_NAME=:F_TABLE_NAME AND F_TABLE_KEY=:F_TABLE_KEY";
            // The second statement filters only by F_FILE_ID, so the file row's description
            // changes no matter which table and key the call names. Both statements share the one
            // parameter set bound below.
            sql += ";UPDATE T_FS_FILE SET F_FILE_DESC=:F_FILE_DESC WHERE F_FILE_ID=:F_FILE_ID";

            int result = LiteDB.ExecuteNonQuery(sql, p => 
                                                        {
                                                            p.AddWithValue("F_FILE_ID", DbType.Int64, fileID);
                                                            p.AddWithValue("F_TABLE_NAME", DbType.String, tableName.ToUpper());
                                                            p.AddWithValue("F_TABLE_KEY", DbType.String, tableKey);
                                                            p.AddWithValue("F_FILE_DESC", DbType.String, fileDesc);
                                                        });
            // Success depends on the single count ExecuteNonQuery reports for the two-statement
            // batch.
            if (result <= 0) return -1;
            else
                return 0;
        }

        #endregion

        #region 获取文件信息

        /// <summary>
        /// 得到附件信息
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="tableKey"></param>
        /// <returns></returns>
        public static List<ServerFileAttachmentInfo> GetFileAttachmentInfo(string tableName, string tableKey)
        {
            // F_ID is not selected, so ID on the returned objects keeps its default of 0.
            string sql = "SELECT F_TABLE_NAME ,F_TABLE_KEY,F_FILE_ID,F_VIEW_GUID,F_EDIT_GUID,"
                         + "F_FILE_ORIGINAL_NAME,"
                         + "F_FILE_SIZE,F_FILE_DESC,F_APP_NAMESPACE "
                         + "FROM T_FS_ATTACHMENT WHERE F_TABLE_NAME=:F_TABLE_NAME AND F_TABLE_KEY=:F_TABLE_KEY";

            // Returns every link for the table name and key, each filled by GetInfoByReader.
            List<ServerFileAttachmentInfo> infoList = LiteDB.ExecuteAndGetInstanceList<ServerFileAttachmentInfo>(sql,
                                                                          GetInfoByReader,
                                                                          p => 
                                                                                 {
                                                                                     p.AddWithValue("F_TABLE_NAME", DbType.String, tableName.ToUpper());
                                                                                     p.AddWithValue("F_TABLE_KEY", DbType.String, tableKey);
                                                                                 });
            return infoList;
        }
        /// <summary>
        /// 根据主键获取文件附件信息
        /// </summary>
        /// <param name="fileID">文件id</param>
        /// <param name="viewGuid">附件视图授权码，下载附件的验证字符串</param>
        /// <returns></returns>
        public static ServerFileAttachmentInfo GetFileAttachmentInfo(Int64 fileID, string viewGuid)
        {
            // Matching on both F_FILE_ID and F_VIEW_GUID means a caller must know the row's view
            // GUID to get the row back.
            string sql = "SELECT F_TABLE_NAME ,F_TABLE_KEY,F_FILE_ID,F_VIEW_GUID,F_EDIT_GUID,"
                         + "F_FILE_ORIGINAL_NAME,"
                         + "F_FILE_SIZE,F_FILE_DESC,F_APP_NAMESPACE "
                         + "FROM T_FS_ATTACHMENT WHERE F_FILE_ID=:F_FILE_ID AND F_VIEW_GUID=:F_VIEW_GUID";

            // A single-row lookup; with both filters it targets the link whose file ID and view
            // GUID both match.
            ServerFileAttachmentInfo info = LiteDB.ExecuteAndGetInstance<ServerFileAttachmentInfo>(sql,
                                                                                                   GetInfoByReader,
                                                                                                   p => 
                                                                                                        {
                                                                                                            p.AddWithValue("F_FILE_ID", DbType.Int64, fileID);
                                                                                                            p.AddWithValue("F_VIEW_GUID", DbType.String, viewGuid);
                                                                                                        });
            return info;
        }
        #endregion

        #region 实体转换
        /// <summary>
        /// Fills info from a reader row positioned by LiteDB. Numeric columns go through
        /// Convert.ToInt64, and the string columns go through ToString.
        /// </summary>
        private static void GetInfoByReader(IDataReader dr, ServerFileAttachmentInfo info)
        {
            info.FileID =Convert.ToInt64( dr["F_FILE_ID"]);
            info.TableName = dr["F_TABLE_NAME"].ToString();
            info.TableKey = dr["F_TABLE_KEY"].ToString();
            // A NULL application namespace is reported as
            // ConstDefine.VALRELIO_FS_DEFAULT_APP_NAMESPACE, so callers always get a namespace
            // string.
            info.AppNamespace = dr.IsDBNull("F_APP_NAMESPACE") ? ConstDefine.VALRELIO_FS_DEFAULT_APP_NAMESPACE : dr["F_APP_NAMESPACE"].ToString();
            info.FileSize = Convert.ToInt64(dr["F_FILE_SIZE"]);
            info.FileDesc = dr["F_FILE_DESC"].ToString();
            info.FileName = dr["F_FILE_ORIGINAL_NAME"].ToString();
            info.ViewGUID = dr["F_VIEW_GUID"].ToString();
            info.EditGUID = dr["F_EDIT_GUID"].ToString();
        }
        #endregion
    }
}
