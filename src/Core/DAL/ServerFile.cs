/*
 * Data access for the T_FS_FILE table, one row per stored file. GetNextFileIDAndName puts fresh
 * sequence values into a ServerFileInfo, InsertUploadFileInfo writes it as a new row, and the
 * update, delete and read methods then find that row by F_FILE_ID. Write methods give 0 on success
 * and -1 when LiteDB.ExecuteNonQuery returns zero or less; the guarded Delete adds -2. Reads go
 * through GetInfoByReader, which reverses the encryption that InsertUploadFileInfo applies to
 * F_FILE_ENCRYPT_PARAM for one algorithm value, so those two methods must change together.
 */
using System;
using System.Data;
using VALRELIO.Services.GSqlWraper;
using VALRELIO.Runtime.GSql.Client.ADO;
using VALRELIO.Runtime.Common;


namespace VALRELIO.Services.FileService.Core.DAL
{
    internal class ServerFile
    {
        /// <summary>
        /// Draws one value from each of two separate sequences, so FileID and ServerFileNameID move
        /// on independently and need not be equal. Example: if the name sequence yields 1057,
        /// ServerFileNameID is "1057" and ServerFileName is "1057.z". Returns true on every path
        /// shown.
        /// </summary>
        public static bool GetNextFileIDAndName(ref ServerFileInfo info)
        {
            string SEQUENCE_FILE_ID = "VALRELIO.Services.FileService.File.ID";
            string SEQUENCE_FILE_NAME_ID = "VALRELIO.Services.FileService.File.NameID";

            info.FileID = SequenceGenerator.Default.GetNextSequence(SEQUENCE_FILE_ID);
            info.ServerFileNameID = SequenceGenerator.Default.GetNextSequence(SEQUENCE_FILE_NAME_ID).ToString();
            info.ServerFileName = info.ServerFileNameID + ".z";
            return true;
        }

        /// <summary>
        /// Inserts one row and binds each value by name to its :F_ placeholder. Returns 0 when the
        /// insert reports rows and -1 otherwise. Exceptions from the database layer are not caught
        /// here and reach the caller.
        /// </summary>
        public int InsertUploadFileInfo(ServerFileInfo info)
        {
            string mysql = "INSERT INTO T_FS_FILE (F_FILE_ID,F_STORAGE_DIR_ID,F_APP_NAMESPACE,F_RANDOM_PATH,F_CREATE_TIME,F_MODIFIED_TIME,F_UPLOAD_TIME,F_UPLOAD_IP,F_UPLOAD_IP_V6,F_UPLOAD_FINISHED,F_FILE_SIZE,F_FILE_DESC,F_FILE_NEW_NAME,F_FILE_ORIGINAL_NAME,F_FILE_ORIGINAL_SIZE,F_FILE_EXTEND_ATTRIBUTE,F_FILE_SAMPLING_HASH,F_FILE_HASH,F_FILE_HASH_ALGO,F_FILE_ENCRYPT,F_FILE_ENCRYPT_PARAM,F_VIEW_GUID,F_EDIT_GUID,F_ACTIVE,F_DELETED,F_CUSTOM_ENCRYPT_ALGO,F_CUSTOM_ENCRYPT_ALGO_PARAM,F_IS_TEMP,F_TEMP_PATH)VALUES(:F_FILE_ID,:F_STORAGE_DIR_ID,:F_APP_NAMESPACE,:F_RANDOM_PATH,:F_CREATE_TIME,:F_MODIFIED_TIME,:F_UPLOAD_TIME,:F_UPLOAD_IP,:F_UPLOAD_IP_V6,:F_UPLOAD_FINISHED,:F_FILE_SIZE,:F_FILE_DESC,:F_FILE_NEW_NAME,:F_FILE_ORIGINAL_NAME,:F_FILE_ORIGINAL_SIZE,:F_FILE_EXTEND_ATTRIBUTE,:F_FILE_SAMPLING_HASH,:F_FILE_HASH,:F_FILE_HASH_ALGO,:F_FILE_ENCRYPT,:F_FILE_ENCRYPT_PARAM,:F_VIEW_GUID,:F_EDIT_GUID,:F_ACTIVE,:F_DELETED,:F_CUSTOM_ENCRYPT_ALGO,:F_CUSTOM_ENCRYPT_ALGO_PARAM,:F_IS_TEMP,:F_TEMP_PATH)";

            //如果影响的行数<=0 则返回-1，表示调用失败
            if (LiteDB.ExecuteNonQuery(mysql, delegate(IParameterSet p)
            {
                // The flag is stored as 1 or 0, and a null temp path is stored as an empty string;
                // GetInfoByReader reads both back the same way.
                p.AddWithValue("F_IS_TEMP", DbType.Int32, info.IsUploadTemp ? 1 : 0);
                p.AddWithValue("F_TEMP_PATH", DbType.String, info.UploadTempSavePath ?? string.Empty);
                p.AddWithValue("F_FILE_ID", DbType.Int64, info.FileID);
                p.AddWithValue("F_STORAGE_DIR_ID", DbType.String, info.StorageDirID);
                p.AddWithValue("F_APP_NAMESPACE", DbType.String, info.AppNamespace);
                p.AddWithValue("F_RANDOM_PATH", DbType.String, info.RandomPath);
                p.AddWithValue("F_CREATE_TIME", DbType.Double, info.CreateTime);
                p.AddWithValue("F_MODIFIED_TIME", DbType.Double, info.ModifyTime);
                // The upload time is taken from the server clock at insert time, not from
                // info.UploadTime, so the two can differ slightly.
                p.AddWithValue("F_UPLOAD_TIME", DbType.DateTime, DateTime.Now);
                p.AddWithValue("F_UPLOAD_IP", DbType.String, info.UploadIp);
                p.AddWithValue("F_UPLOAD_IP_V6", DbType.String, info.UploadIpV6);
                p.AddWithValue("F_UPLOAD_FINISHED", DbType.Int32, info.UploadFinished);
                p.AddWithValue("F_FILE_SIZE", DbType.Int64, info.FileSize);
                p.AddWithValue("F_FILE_DESC", DbType.String, info.FileDesc);
                p.AddWithValue("F_FILE_NEW_NAME", DbType.String, info.ServerFileName);
                p.AddWithValue("F_FILE_ORIGINAL_NAME", DbType.String, info.OrigenalFileName);
                p.AddWithValue("F_FILE_ORIGINAL_SIZE", DbType.Int64, info.OrigenalFileSize);
                p.AddWithValue("F_FILE_EXTEND_ATTRIBUTE", DbType.String, info.FileExtendAttribute);
                p.AddWithValue("F_FILE_SAMPLING_HASH", DbType.String, info.FileSamplingHash);
                p.AddWithValue("F_FILE_HASH", DbType.String, info.FileHash);
                p.AddWithValue("F_FILE_HASH_ALGO", DbType.String, info.FileHashAlgo);
                p.AddWithValue("F_FILE_ORIGINAL_SIZE", DbType.Int64, info.OrigenalFileSize);
                p.AddWithValue("F_FILE_ENCRYPT", DbType.Int32, info.FileEncryptAlgo);

                // For this algorithm value the parameter is stored 3DES-encrypted under a key
                // derived from FileSize. GetInfoByReader derives its key from the stored
                // F_FILE_SIZE, so decryption depends on the size written in this same row. Other
                // values store the parameter as given.
                if (info.FileEncryptAlgo == ConstDefine.ALGORITHM_RANDOM_NUMBER)
                {
                    byte[] key = StringEncryptor.Int64To3DesKey(info.FileSize);
                    string encryptStr = RSA.Encrypt_3DES(info.FileEncryptParam, ref key, false);
                    p.AddWithValue("F_FILE_ENCRYPT_PARAM", DbType.String, encryptStr);
                }
                else
                {
                    p.AddWithValue("F_FILE_ENCRYPT_PARAM", DbType.String, info.FileEncryptParam);
                } 
                
                p.AddWithValue("F_VIEW_GUID", DbType.String, info.ViewGUID);
                p.AddWithValue("F_EDIT_GUID", DbType.String, info.EditGUID);
                p.AddWithValue("F_ACTIVE", DbType.Int16, info.Active);
                p.AddWithValue("F_DELETED", DbType.Int16, info.Deleted);
                p.AddWithValue("F_CUSTOM_ENCRYPT_ALGO", DbType.String, info.EncryptCustomAlgo);
                p.AddWithValue("F_CUSTOM_ENCRYPT_ALGO_PARAM", DbType.String, info.EncryptCustomAlgoParam);
            }) <= 0)
            {
                return -1;
            }
            else
            {
                return 0;
            }

        }


        /// <summary>
        /// Cancelling removes the row outright through Delete rather than setting F_DELETED as
        /// MarkDeleted does, and returns Delete's 0 or -1.
        /// </summary>
        public int CancelUpload(long fileID)
        {
            return Delete(fileID);
        }

        /// <summary>
        /// Sets the finished flag to 1 and records the final hash and its algorithm. A fileID with
        /// no row updates nothing and gives -1.
        /// </summary>
        public int UpdateFileInfoFinished(long fileID, string fileHash, string fileHashAlgo)
        {
            string mysql = "UPDATE T_FS_FILE SET F_UPLOAD_FINISHED=:F_UPLOAD_FINISHED,F_FILE_HASH=:F_FILE_HASH,F_FILE_HASH_ALGO=:F_FILE_HASH_ALGO WHERE F_FILE_ID=:F_FILE_ID";


            if (LiteDB.ExecuteNonQuery(mysql, delegate(IParameterSet p)
            {
                p.AddWithValue("F_UPLOAD_FINISHED", DbType.Int16, 1);
                p.AddWithValue("F_FILE_ID", DbType.Int64, fileID);
                p.AddWithValue("F_FILE_HASH", DbType.String, fileHash);
                p.AddWithValue("F_FILE_HASH_ALGO", DbType.String, fileHashAlgo);
            }) <= 0)
            {
                return -1;
            }
            else
            {
                return 0;
            }

        }



        /// <summary>
        /// Hard delete of the database row only; no disk file is touched here. Returns 0 on success
        /// and -1 when nothing was removed.
        /// </summary>
        public int Delete(long fileID)
        {
            string mysql = "DELETE FROM T_FS_FILE WHERE F_FILE_ID=:F_FILE_ID";


            if (LiteDB.ExecuteNonQuery(mysql, delegate(IParameterSet p)
            {
                p.AddWithValue("F_FILE_ID", DbType.String, fileID);
            }) <= 0)
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// The row is loaded first, and its EditGUID is compared with the caller's using exact
        /// string equality. A mismatch returns -2 before any delete is tried; otherwise the result
        /// is Delete's 0 or -1. A missing file loads as the FileID -1 placeholder and goes through
        /// the same comparison.
        /// </summary>
        public int Delete(long fileID, string editGUID)
        {
            ServerFileInfo fileinfo = this.GetSingleFileInfo(fileID);
            if (fileinfo.EditGUID != editGUID)
            {
                return -2;
            }

            return Delete(fileID);
        }

        /// <summary>
        /// The GUID check sits in the WHERE clause instead of a prior read, so a wrong editGUID and
        /// an unknown fileID both give -1, unlike the -2 of Delete(fileID, editGUID). The flag goes
        /// into the SQL text as the literal 0 or 1; only the id and the GUID are bound.
        /// </summary>
        public int UpDateFileActive(bool active, long fileID, string editGUID)
        {
            int act = 0;
            if (active)
            {
                act = 1;
            }
            string mysql = "UPDATE T_FS_FILE  SET  F_ACTIVE = " + act + "  WHERE F_FILE_ID=:F_FILE_ID AND F_EDIT_GUID=:F_EDIT_GUID";

            if (LiteDB.ExecuteNonQuery(mysql, delegate(IParameterSet p)
            {
                p.AddWithValue("F_FILE_ID", DbType.Int64, fileID);
                p.AddWithValue("F_EDIT_GUID", DbType.String, editGUID);
            }) <= 0)
            {
                return -1;
            }
            else
            {
                return 0;
            }

        }

        /// <summary>
        /// Soft delete: the row stays, so GetSingleFileInfo still returns it with Deleted = 1, and
        /// callers that must hide deleted files have to test that field.
        /// </summary>
        public int MarkDeleted(long fileID)
        {

            string mysql = "UPDATE T_FS_FILE  SET  F_DELETED = 1  WHERE F_FILE_ID=:F_FILE_ID";

            if (LiteDB.ExecuteNonQuery(mysql, delegate(IParameterSet p)
            {
                p.AddWithValue("F_FILE_ID", DbType.String, fileID);
            }) <= 0)
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }


        /// <summary>
        /// Builds the result through GetInfoByReader. It never returns null: when no row is found
        /// it returns a new object with FileID -1 and the other fields at their defaults, so
        /// callers test FileID.
        /// </summary>
        public ServerFileInfo GetSingleFileInfo(long fileID)
        {
            string mysql = "SELECT * FROM T_FS_FILE WHERE F_FILE_ID=:F_FILE_ID";
            ServerFileInfo info = LiteDB.ExecuteAndGetInstance<ServerFileInfo>(mysql, GetInfoByReader, delegate(IParameterSet p)
            {
                p.AddWithValue("F_FILE_ID", DbType.Int64, fileID);
            });

            if (info == null)
            {
                return new ServerFileInfo()
                {
                     FileID = -1
                };
            }

            return info;

        }

        /// <summary>
        /// 获取单个数据，若 viewGUID 不匹配则返回 null
        /// </summary>
        /// <param name="fileID"></param>
        /// <returns></returns>
        public ServerFileInfo GetSingleFileInfo(long fileID, string viewGUID)
        {
            // The base overload never returns null, so null from here means the stored ViewGUID
            // differs from viewGUID under exact comparison.
            ServerFileInfo info = GetSingleFileInfo(fileID);
            if (info != null && info.ViewGUID != viewGUID)
            {
                return null;
            }

            return info;
        }



        /// <summary>
        /// Only F_IS_TEMP, F_TEMP_PATH and F_APP_NAMESPACE are tested for DBNull. A DBNull in
        /// another text column becomes an empty string through ToString, while the Convert calls
        /// and the DateTime cast throw on DBNull, so those columns must hold values.
        /// </summary>
        private void GetInfoByReader(IDataReader dr, ServerFileInfo info)
        {
            // True only when the column text is exactly "1"; 0, 2 and NULL all give false.
            info.IsUploadTemp = !dr.IsDBNull("F_IS_TEMP") && dr["F_IS_TEMP"].ToString() == "1";
            info.UploadTempSavePath = dr.IsDBNull("F_TEMP_PATH") ? string.Empty : dr["F_TEMP_PATH"].ToString();
            
            info.FileID = Convert.ToInt64(dr["F_FILE_ID"]);
            info.StorageDirID = dr["F_STORAGE_DIR_ID"].ToString();
            // A NULL namespace falls back to the same default the upload handler uses when no
            // AppNamespace is posted.
            info.AppNamespace = dr.IsDBNull("F_APP_NAMESPACE") ? ConstDefine.VALRELIO_FS_DEFAULT_APP_NAMESPACE : dr["F_APP_NAMESPACE"].ToString(); 
            info.RandomPath = dr["F_RANDOM_PATH"].ToString();
            info.CreateTime = Convert.ToDouble(dr["F_CREATE_TIME"]);
            info.ModifyTime = Convert.ToDouble(dr["F_MODIFIED_TIME"]);
            info.UploadTime = (DateTime)dr["F_UPLOAD_TIME"];
            info.UploadIp = dr["F_UPLOAD_IP"].ToString();
            info.UploadIpV6 = dr["F_UPLOAD_IP_V6"].ToString();
            info.UploadFinished = Convert.ToInt32(dr["F_UPLOAD_FINISHED"]);
            info.FileSize = Convert.ToInt64(dr["F_FILE_SIZE"]);
            info.FileDesc = dr["F_FILE_DESC"].ToString();
            info.ServerFileName = dr["F_FILE_NEW_NAME"].ToString();
            info.OrigenalFileName = dr["F_FILE_ORIGINAL_NAME"].ToString();
            info.OrigenalFileSize = Convert.ToInt64(dr["F_FILE_ORIGINAL_SIZE"]);
            info.FileExtendAttribute = dr["F_FILE_EXTEND_ATTRIBUTE"].ToString();
            info.FileSamplingHash = dr["F_FILE_SAMPLING_HASH"].ToString();
            info.FileHash = dr["F_FILE_HASH"].ToString();
            info.FileHashAlgo = dr["F_FILE_HASH_ALGO"].ToString();
            info.FileEncryptAlgo = Convert.ToInt32(dr["F_FILE_ENCRYPT"]);
            info.FileEncryptParam = dr["F_FILE_ENCRYPT_PARAM"].ToString();
            info.ViewGUID = dr["F_VIEW_GUID"].ToString();
            info.EditGUID = dr["F_EDIT_GUID"].ToString();
            info.Deleted = Convert.ToInt16(dr["F_DELETED"]);
            info.EncryptCustomAlgo = dr["F_CUSTOM_ENCRYPT_ALGO"].ToString();
            info.EncryptCustomAlgoParam = dr["F_CUSTOM_ENCRYPT_ALGO_PARAM"].ToString();
            info.Active = Convert.ToInt16(dr["F_ACTIVE"]);

            info.FileVerStr = "";

            // Must run after FileSize is assigned above, because the key comes from it.
            // FileEncryptParam leaves this method in plain form.
            if (info.FileEncryptAlgo == ConstDefine.ALGORITHM_RANDOM_NUMBER)
            {
                byte[] key = StringEncryptor.Int64To3DesKey(info.FileSize);
                info.FileEncryptParam = RSA.Decrypt_3DES(info.FileEncryptParam, key);
            }
        }




    }
}
