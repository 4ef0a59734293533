/*
 * Resolves file-storage settings from the database through LiteDB on the default connection, with
 * SQL text built by String.Format. One lookup maps a storage ID to its storage path; the other
 * maps an application namespace to a storage ID through the T_FS_STORAGE_APP mapping. Both compare
 * case-insensitively by upper-casing the column and the argument, double single quotes in the
 * argument, and return null when nothing matches.
 */
using System;
using System.Linq;
using System.Data;
using VALRELIO.Services.GSqlWraper;
using VALRELIO.Runtime.GSql.Client;

namespace VALRELIO.Services.FileService.Core.DAL
{
    /// <summary>
    /// 文件存储结构相关的数据库访问和辅助方法
    /// </summary>
    public class ServerFileStorage
    {
        /// <summary>
        /// 增加供ExistsDir完成 缓存的构建, 用于性能优化
        /// </summary>
        /// <param name="storageId"></param>
        /// <returns></returns>
        internal static String GetDataFilesDirectoryFromDb(string storageId)
        {
            // 若存在，返回文件库的存储，若不存在，返回null
            string sqlStoragePath = String.Format(@"select F_STORAGE_PATH from T_FS_STORAGE where UPPER(F_STORAGE_ID)='{0}'", storageId.ToUpper().Replace("'", "''"));
            DataSet dsStoragePath = VALRELIO.Services.GSqlWraper.LiteDB.ExecuteDataSet(sqlStoragePath, null, null, "default", null);
            // Only the first row is used; no row or a NULL path gives null.
            if (dsStoragePath.Tables[0].Rows.Count > 0 && !dsStoragePath.Tables[0].Rows[0].IsNull("F_STORAGE_PATH"))
            {
                return dsStoragePath.Tables[0].Rows[0]["F_STORAGE_PATH"].ToString();
            }
            else
                return null;
        }



        /// <summary>
        /// 根据应用namepace获得存储id
        /// </summary>
        /// <param name="appNamespace">应用命名空间</param>
        /// <returns></returns>
        internal static string SelectStorageIdByAppNamespaceFromDb(string appNamespace)
        {
            // 根据应用名从文件仓库映射关系表中查询文件仓库名
            String sqlStorageId = String.Format(@"select A.*, B.F_APP_NAMESPACE from T_FS_STORAGE A left join (select * from T_FS_STORAGE_APP where UPPER(F_APP_NAMESPACE)='{0}') B on A.F_STORAGE_ID=B.F_STORAGE_ID and A.F_STATUS=0", appNamespace.ToUpper().Replace("'", "''"));

            DataSet dsStorageId = VALRELIO.Services.GSqlWraper.LiteDB.ExecuteDataSet(sqlStorageId, null, null, "default", null);

            // The left join keeps every T_FS_STORAGE row, so when exactly one storage row exists
            // its ID is returned without checking the namespace mapping.
            if (dsStorageId.Tables[0].Rows.Count == 1 && !dsStorageId.Tables[0].Rows[0].IsNull("F_STORAGE_ID"))
            {
                return dsStorageId.Tables[0].Rows[0]["F_STORAGE_ID"].ToString();
            }

            // Otherwise, a non-null F_APP_NAMESPACE marks a row that matched the namespace and has
            // F_STATUS 0; the first such row wins.
            foreach (DataRow row in dsStorageId.Tables[0].Rows)
            {
                if (!row.IsNull("F_STORAGE_ID") && !row.IsNull("F_APP_NAMESPACE") && row["F_APP_NAMESPACE"].ToString().ToUpper() == appNamespace.ToUpper())
                {
                    return row["F_STORAGE_ID"].ToString();
                }
            }

            // 未在T_FS_STORAGE_APP表中找到应用，直接返回null，请将应用添加到T_FS_STORAGE_APP表
            return null;
        }
    }
}
