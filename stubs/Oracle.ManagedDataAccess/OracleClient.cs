// Stand-in for Oracle's client and server: no Oracle server runs here, so these classes hand the reports' SQL unchanged to PostgreSQL through Npgsql (see Oracle.sql and ../postgres.sh).
using System.Data;

using Npgsql;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>
    /// Unlike the library class, this neither derives from DbConnection nor implements IDisposable.
    /// </summary>
    public class OracleConnection
    {
        internal readonly NpgsqlConnection goConnection;

        public OracleConnection(string tcConnectionstring)
        {
            goConnection = new NpgsqlConnection(tcConnectionstring);
        }

        public ConnectionState State => goConnection.State;

        public void Open()
        {
            goConnection.Open();
        }

        public void Close()
        {
            goConnection.Close();
        }

        public void Dispose()
        {
            goConnection.Dispose();
        }
    }

    public class OracleDataAdapter
    {
        private readonly NpgsqlDataAdapter goAdapter;

        public OracleDataAdapter(string tcSelectCommand, OracleConnection toConnection)
        {
            goAdapter = new NpgsqlDataAdapter(tcSelectCommand, toConnection.goConnection);
        }

        public int Fill(DataTable toDataTable)
        {
            return goAdapter.Fill(toDataTable);
        }

        public void Dispose()
        {
            goAdapter.Dispose();
        }
    }
}
