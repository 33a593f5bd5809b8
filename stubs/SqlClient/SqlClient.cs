// Stand-in for Microsoft.Data.SqlClient off Windows, where neither SQL Server nor the package's
// Windows native part can be had: the members the service calls, handing on to Mono.Data.Sqlite.
// A connection string is "Data Source=<SQLite file>"; T-SQL "SELECT TOP n ..." becomes
// "SELECT ... LIMIT n".
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
	public class SqlConnection
	{
		internal readonly SqliteConnection m_Connection;

		public SqlConnection(string connectionString)
		{
			this.m_Connection = new SqliteConnection(connectionString);
		}

		public void Open()
		{
			this.m_Connection.Open();
		}

		public void Close()
		{
			this.m_Connection.Close();
		}
	}

	public class SqlCommand
	{
		private readonly SqliteCommand m_Command;

		public SqlCommand(string cmdText, SqlConnection connection)
		{
			this.m_Command = new SqliteCommand(Regex.Replace(cmdText, @"^\s*SELECT\s+TOP\s+(\d+)\s+(.*)$", "SELECT $2 LIMIT $1", RegexOptions.Singleline | RegexOptions.IgnoreCase), connection.m_Connection);
			this.Parameters = new SqlParameterCollection(this.m_Command.Parameters);
		}

		public SqlParameterCollection Parameters { get; private set; }

		public SqlDataReader ExecuteReader()
		{
			return new SqlDataReader(this.m_Command.ExecuteReader());
		}

		public int ExecuteNonQuery()
		{
			return this.m_Command.ExecuteNonQuery();
		}
	}

	public class SqlParameterCollection
	{
		private readonly SqliteParameterCollection m_Parameters;

		internal SqlParameterCollection(SqliteParameterCollection parameters)
		{
			this.m_Parameters = parameters;
		}

		public void AddWithValue(string parameterName, object value)
		{
			this.m_Parameters.AddWithValue(parameterName, value);
		}
	}

	public class SqlDataReader
	{
		private readonly SqliteDataReader m_Reader;

		internal SqlDataReader(SqliteDataReader reader)
		{
			this.m_Reader = reader;
		}

		public object this[string name]
		{
			get { return this.m_Reader[name]; }
		}

		public bool IsClosed
		{
			get { return this.m_Reader.IsClosed; }
		}

		public bool Read()
		{
			return this.m_Reader.Read();
		}

		public void Close()
		{
			this.m_Reader.Close();
		}
	}
}
