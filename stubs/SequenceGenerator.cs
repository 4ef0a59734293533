// Stand-in for the maker's VALRELIO.Runtime.Common.SequenceGenerator: one counter per name, kept in the
// database table T_SYS_SEQUENCE, so ids never repeat across processes and restarts.
using System;
using System.Data;
using VALRELIO.Services.GSqlWraper;

namespace VALRELIO.Runtime.Common
{
    public class SequenceGenerator
    {
        public static readonly SequenceGenerator Default = new SequenceGenerator();

        public long GetNextSequence(string name)
        {
            // LAST_INSERT_ID(expr) hands the value just written back to this connection alone.
            DataSet result = LiteDB.ExecuteDataSet(
                "INSERT INTO T_SYS_SEQUENCE (F_NAME, F_VALUE) VALUES (:F_NAME, LAST_INSERT_ID(1))"
                + " ON DUPLICATE KEY UPDATE F_VALUE = LAST_INSERT_ID(F_VALUE + 1); SELECT LAST_INSERT_ID()",
                p => p.AddWithValue("F_NAME", DbType.String, name), null, "default", null);
            return Convert.ToInt64(result.Tables[0].Rows[0][0]);
        }
    }
}
