using System;
using System.Configuration;
using System.Data.SqlClient;

namespace DB
{
    /// <summary>A row of BID_FILE.</summary>
    public class BMModel
    {
        public string Bid { get; set; }
        public string BName { get; set; }
        public string FilePath { get; set; }
        public DateTime UpdateDate { get; set; }
    }

    public class DataBase
    {
        /// <summary>
        /// Runs sql with its parameters on the database that the "BM" connection string names and
        /// returns the first row, or null when there is none.
        /// </summary>
        public BMModel getBM(string sql, SqlParameter[] param)
        {
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["BM"].ConnectionString))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddRange(param);
                conn.Open();
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return null;
                    }
                    BMModel model = new BMModel();
                    model.Bid = reader["BID"].ToString();
                    model.BName = reader["BName"].ToString();
                    model.FilePath = reader["FilePath"].ToString();
                    model.UpdateDate = Convert.ToDateTime(reader["UpdateDate"]);
                    return model;
                }
            }
        }
    }
}
