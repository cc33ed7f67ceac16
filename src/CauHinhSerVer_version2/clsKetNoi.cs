using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace CauHinhSerVer_version2
{
    /// <summary>
    /// Opens the program's database: the "KetNoi" connection string of App.config.
    /// </summary>
    public class clsKetNoi
    {
        public SqlConnection Connect()
        {
            return new SqlConnection(ConfigurationManager.ConnectionStrings["KetNoi"].ConnectionString);
        }

        public DataTable GetDataTable(string query)
        {
            DataTable tb = new DataTable();
            new SqlDataAdapter(query, Connect()).Fill(tb);
            return tb;
        }
    }
}
