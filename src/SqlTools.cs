using MySql.Data.MySqlClient;
using System.Configuration;
using System.Data;

namespace CMSWinService
{
    /// <summary>
    /// Runs SQL against the CMS database named by the "CMS" connection string. Each call opens its
    /// own connection; isProcedure runs the text as a stored procedure's name.
    /// </summary>
    public static class SqlTools
    {
        private static MySqlCommand CreateCommand(string sql, bool isProcedure, MySqlParameter[] parameters)
        {
            var connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["CMS"].ConnectionString);
            var command = new MySqlCommand(sql, connection);
            command.CommandType = isProcedure ? CommandType.StoredProcedure : CommandType.Text;
            if (parameters != null)
            {
                command.Parameters.AddRange(parameters);
            }
            connection.Open();
            return command;
        }

        /// <summary>
        /// The reader closes its connection when it is disposed.
        /// </summary>
        public static MySqlDataReader ExecuteReader(string sql, bool isProcedure = false, MySqlParameter[] parameters = null)
        {
            var command = CreateCommand(sql, isProcedure, parameters);
            try
            {
                return command.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                command.Connection.Close();
                throw;
            }
        }

        public static object ExecuteScalar(string sql, bool isProcedure = false, MySqlParameter[] parameters = null)
        {
            using (var command = CreateCommand(sql, isProcedure, parameters))
            using (command.Connection)
            {
                return command.ExecuteScalar();
            }
        }

        public static int ExecuteNonQuery(string sql, bool isProcedure = false, MySqlParameter[] parameters = null)
        {
            using (var command = CreateCommand(sql, isProcedure, parameters))
            using (command.Connection)
            {
                return command.ExecuteNonQuery();
            }
        }
    }
}
