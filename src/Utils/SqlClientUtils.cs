/*
 * Wraps SqlClient calls for SQL Server: ad-hoc commands and queries, schema listings read from the
 * system tables, and database administration (create, drop, back up, restore, move files). Every
 * method opens its own SqlConnection and closes it in a finally block, so calls share no
 * connection. Backup, restore and move first end other sessions on the target database through
 * KillDatabaseConnections, using a connection string rewritten to master. Names and paths placed
 * into SQL text pass through the escape helpers.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;

namespace Daldevel.Utils
{
	public static class SqlClientUtils
	{
		/// <summary>
		/// Only CreateSqlConnection, and through it CreateSqlCommand, reads this value. The other
		/// methods take their connection string as an argument.
		/// </summary>
		private static string defaultConnectionString = string.Empty;

		/// <summary>
		/// In seconds; it is used only by the short BackupDatabase overload.
		/// </summary>
		private static int defaultSqlCommandTimeout = 30;

		public static string DefaultConnectionString
		{
			get { return defaultConnectionString; }
			set { defaultConnectionString = value; }
		}

		public static int DefaultSqlCommandTimeout
		{
			get { return defaultSqlCommandTimeout; }
			set { defaultSqlCommandTimeout = value; }
		}

		/// <summary>
		/// Doubling ] keeps a name inside [ ] brackets: "a]b" becomes "a]]b" and is written as
		/// [a]]b].
		/// </summary>
		private static string EscapeSqlIdentifier(string value)
		{
			return value == null ? null : value.Replace("]", "]]");
		}

		/// <summary>
		/// Doubling ' keeps a value inside a '...' literal: "O'Neil" becomes "O''Neil".
		/// </summary>
		private static string EscapeSqlLiteral(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}

		public static bool BackupDatabase(string databaseName, string connectionString, string outputFilename)
		{
			return BackupDatabase(databaseName, connectionString, outputFilename, DefaultSqlCommandTimeout, true);
		}

		/// <summary>
		/// The method returns true or throws, and never returns false. This process creates the
		/// directory part of outputFilename when it is missing. Sessions are ended over a master
		/// connection, and then the backup runs on a connection made from connectionString itself.
		/// </summary>
		public static bool BackupDatabase(string databaseName, string connectionString, string outputFilename, int commandTimeout, bool isKillConnections)
		{
			string outputDirectory = Path.GetDirectoryName(outputFilename);

			if (!String.IsNullOrEmpty(outputDirectory) && !Directory.Exists(outputDirectory))
			{
				Directory.CreateDirectory(outputDirectory);
			}

			string masterConnectionString = ChangeConnectionStringDatabaseToMaster(connectionString);

			if (isKillConnections)
			{
				KillDatabaseConnections(databaseName, masterConnectionString);
			}

			using (SqlConnection sqlConnection = new SqlConnection(connectionString))
			{
				sqlConnection.Open();

				try
				{
					SqlCommand sqlCommand = sqlConnection.CreateCommand();
					sqlCommand.CommandType = CommandType.Text;
					sqlCommand.CommandTimeout = commandTimeout;

					// WITH INIT overwrites the backup sets already in the file rather than
					// appending to them.
					sqlCommand.CommandText = string.Format(
						"DECLARE @FileName varchar(400); SET @FileName = '{0}'; BACKUP DATABASE [{1}] TO DISK = @FileName WITH INIT;",
						EscapeSqlLiteral(outputFilename), EscapeSqlIdentifier(databaseName));

					sqlCommand.ExecuteNonQuery();

					// File.Exists checks the path as this process sees it, while BACKUP writes the
					// file on the server's machine, so the check passes only where both resolve
					// the path to the same file.
					if (File.Exists(outputFilename))
					{
						return true;
					}
					else
					{
						throw new Exception("Unable to create backup file.");
					}
				}
				finally
				{
					sqlConnection.Close();
				}
			}
		}

		/// <summary>
		/// Splits on ';' and replaces every part whose key begins with Database or Initial Catalog
		/// with Database=name, adding ';' after each part. For example, "Server=s;Initial
		/// Catalog=db" becomes "Server=s;Database=master;". A string with neither key gets no
		/// database added, and a null or empty argument returns connectionString unchanged.
		/// </summary>
		public static string ChangeConnectionStringDatabase(string connectionString, string databaseName)
		{
			if (string.IsNullOrEmpty(connectionString) || string.IsNullOrEmpty(databaseName))
			{
				return connectionString;
			}

			StringBuilder stringBuilder = new StringBuilder();

			string[] variablesSections = connectionString.Split(new char[] { ';' });

			foreach (string variablesSection in variablesSections)
			{
				// The match is on a prefix after any leading spaces, so any other key starting with
				// "Database" is also replaced.
				if (variablesSection.TrimStart().StartsWith("Database", StringComparison.InvariantCultureIgnoreCase) ||
					variablesSection.TrimStart().StartsWith("Initial Catalog", StringComparison.InvariantCultureIgnoreCase))
				{
					stringBuilder.Append(string.Format("Database={0}", databaseName));
				}
				else
				{
					stringBuilder.Append(variablesSection);
				}

				stringBuilder.Append(";");
			}

			return stringBuilder.ToString();
		}

		public static string ChangeConnectionStringDatabaseToMaster(string connectionString)
		{
			return ChangeConnectionStringDatabase(connectionString, "master");
		}

		public static void CreateDatabase(string databaseName, string connectionString)
		{
			using (SqlConnection sqlConnection = new SqlConnection(connectionString))
			{
				sqlConnection.Open();

				try
				{
					SqlCommand sqlCommand = sqlConnection.CreateCommand();
					sqlCommand.CommandType = CommandType.Text;
					// The database is always created with the Latin1_General_CI_AS collation,
					// whatever the server default is.
					sqlCommand.CommandText = string.Format("CREATE DATABASE [{0}] COLLATE Latin1_General_CI_AS", EscapeSqlIdentifier(databaseName));
					sqlCommand.ExecuteNonQuery();
				}
				finally
				{
					sqlConnection.Close();
				}
			}
		}

		/// <summary>
		/// The connection is created from DefaultConnectionString but not opened; GetDataSet
		/// replaces it with a connection of its own before running.
		/// </summary>
		public static SqlCommand CreateSqlCommand(string sql)
		{
			return new SqlCommand(sql, CreateSqlConnection());
		}

		public static SqlConnection CreateSqlConnection()
		{
			return new SqlConnection(DefaultConnectionString);
		}

		public static bool DatabaseExists(string databaseName, string connectionString)
		{
			using (SqlConnection sqlConnection = new SqlConnection(connectionString))
			{
				sqlConnection.Open();

				try
				{
					SqlCommand sqlCommand = sqlConnection.CreateCommand();
					sqlCommand.CommandType = CommandType.Text;
					// db_id returns NULL for a name that matches no database, and ExecuteScalar
					// hands that back as DBNull, so only a non-null result counts as existing.
					sqlCommand.CommandText = "SELECT db_id('" + EscapeSqlLiteral(databaseName) + "')";
					object result = sqlCommand.ExecuteScalar();

					return !DataSetUtils.IsNullOrDBNull(result);
				}
				finally
				{
					sqlConnection.Close();
				}
			}
		}

		public static void DropDatabase(string databaseName, string connectionString)
		{
			using (SqlConnection sqlConnection = new SqlConnection(connectionString))
			{
				sqlConnection.Open();

				try
				{
					SqlCommand sqlCommand = sqlConnection.CreateCommand();
					sqlCommand.CommandType = CommandType.Text;
					sqlCommand.CommandText = "DROP DATABASE [" + EscapeSqlIdentifier(databaseName) + "]";
					sqlCommand.ExecuteNonQuery();
				}
				finally
				{
					sqlConnection.Close();
				}
			}
		}

		/// <summary>
		/// A new connection is opened for every call. A command given a transaction runs on the
		/// transaction's own connection, as SqlClient requires.
		/// </summary>
		public static int ExecuteNonQuery(string sql, SqlParameter[] parameters, string connectionString, SqlTransaction transaction)
		{
			using (SqlConnection sqlConnection = new SqlConnection(connectionString))
			{
				sqlConnection.Open();

				try
				{
					SqlCommand sqlCommand = sqlConnection.CreateCommand();

					if (transaction != null)
					{
						sqlCommand.Connection = transaction.Connection;
						sqlCommand.Transaction = transaction;
					}

					if (!ArrayUtils.IsNullOrEmpty(parameters))
					{
						sqlCommand.Parameters.AddRange(parameters);
					}

					sqlCommand.CommandType = CommandType.Text;
					sqlCommand.CommandText = sql;

					// Returns the number of rows affected, or -1 for statements such as DDL that
					// report no row count.
					return sqlCommand.ExecuteNonQuery();
				}
				finally
				{
					sqlConnection.Close();
				}
			}
		}

		public static int ExecuteNonQuery(string sql, string connectionString, SqlTransaction transaction)
		{
			return ExecuteNonQuery(sql, null, connectionString, transaction);
		}

		public static int ExecuteNonQuery(string sql, string connectionString)
		{
			return ExecuteNonQuery(sql, null, connectionString, null);
		}

		public static T ExecuteScalar<T>(string sql, SqlParameter[] parameters, string connectionString, SqlTransaction transaction)
		{
			using (SqlConnection sqlConnection = new SqlConnection(connectionString))
			{
				sqlConnection.Open();

				try
				{
					SqlCommand sqlCommand = sqlConnection.CreateCommand();

					if (transaction != null)
					{
						sqlCommand.Connection = transaction.Connection;
						sqlCommand.Transaction = transaction;
					}

					if (!ArrayUtils.IsNullOrEmpty(parameters))
					{
						sqlCommand.Parameters.AddRange(parameters);
					}

					sqlCommand.CommandType = CommandType.Text;
					sqlCommand.CommandText = sql;
					// The cast unboxes the scalar, so T must be exactly the column's CLR type: an
					// int column read as long throws InvalidCastException. A NULL value arrives as
					// DBNull, which casts only to object, and a query with no rows yields null.
					T returnValue = (T)sqlCommand.ExecuteScalar();

					return returnValue;
				}
				finally
				{
					sqlConnection.Close();
				}
			}
		}

		public static T ExecuteScalar<T>(string sql, string connectionString, SqlTransaction transaction)
		{
			return ExecuteScalar<T>(sql, null, connectionString, transaction);
		}

		public static T ExecuteScalar<T>(string sql, string connectionString)
		{
			return ExecuteScalar<T>(sql, null, connectionString, null);
		}

		/// <summary>
		/// A null command returns null. The command's Connection is overwritten with a new
		/// connection for connectionString. With schemaOnly, FillSchema returns tables that have
		/// columns and keys but no rows.
		/// </summary>
		public static DataSet GetDataSet(SqlCommand sqlCommand, bool schemaOnly, string connectionString)
		{
			if (sqlCommand == null)
			{
				return null;
			}

			SqlDataAdapter sqlDataAdapter = new SqlDataAdapter();

			sqlDataAdapter.SelectCommand = sqlCommand;

			DataSet dataSet = new DataSet();

			using (SqlConnection sqlConnection = new SqlConnection(connectionString))
			{
				sqlConnection.Open();

				try
				{
					sqlCommand.Connection = sqlConnection;

					if (!schemaOnly)
					{
						sqlDataAdapter.Fill(dataSet);
					}
					else
					{
						sqlDataAdapter.FillSchema(dataSet, SchemaType.Source);
					}
				}
				finally
				{
					sqlConnection.Close();
				}
			}

			return dataSet;
		}

		/// <summary>
		/// The parameters are added one by one to a command built by CreateSqlCommand, and
		/// metaDataOnly is passed on as schemaOnly.
		/// </summary>
		public static DataSet GetDataSet(string sql, SqlParameter[] sqlParameters, bool metaDataOnly, string connectionString)
		{
			if (string.IsNullOrEmpty(sql))
			{
				return null;
			}

			SqlCommand sqlCommand = CreateSqlCommand(sql);

			if (sqlParameters != null)
			{
				foreach (SqlParameter sqlParameter in sqlParameters)
				{
					sqlCommand.Parameters.Add(sqlParameter);
				}
			}

			return GetDataSet(sqlCommand, metaDataOnly, connectionString);
		}

		public static DataSet GetDataSet(string sql, string connectionString)
		{
			if (string.IsNullOrEmpty(sql))
			{
				return null;
			}

			SqlCommand sqlCommand = CreateSqlCommand(sql);
			return GetDataSet(sqlCommand, false, connectionString);
		}

		public static DataSet GetDatabaseFileInformation(string databaseName, string connectionString)
		{
			// sysfiles sizes count 8 KB pages, so Size*8/1024.0 gives megabytes. For example, 1280
			// pages are 10240 KB, so SizeInMB is 10.00 and FileSize is "10.00 MB". The batch
			// switches to the database first because sysfiles lists the current database's files.
			string sql = "use [" + EscapeSqlIdentifier(databaseName) + "];\r\n\r\n" +
				"SELECT Name, Filename, convert(varchar, convert(decimal(20,2), Size*8/1024.0)) + ' MB' as FileSize, convert(decimal(20,2), Size*8/1024.0) as SizeInMB FROM sysfiles;\r\n\r\n" +
				"use master;\r\n";

			return GetDataSet(sql, null, false, connectionString);
		}

		/// <summary>
		/// Returns one row per column of the named table, with its type name from systypes. A name
		/// that matches no table makes object_id NULL, which gives no rows.
		/// </summary>
		public static DataSet GetTableFieldNames(string tableName, string connectionString)
		{
			SqlParameter sqlParameter = new SqlParameter("@TableName", tableName);
			// The join is on xusertype, which names one type each: user-defined types share the
			// xtype of their base type.
			return GetDataSet("SELECT   syscolumns.*, systypes.Name AS TypeName FROM SysColumns join systypes on (syscolumns.xusertype = systypes.xusertype)" +
					  " WHERE   SysColumns.Id= object_id(@TableName)", new SqlParameter[] { sqlParameter }, false, connectionString);
		}

		public static DataSet GetTableNames(string connectionString)
		{
			return GetDataSet("SELECT   * FROM SysObjects WHERE Type = 'u'", null, false, connectionString);
		}

		public static DataSet GetTableRelations(string tableName, string connectionString)
		{
			// ParentTable and ParentField hold the referencing side of each foreign key, which is
			// tableName itself, and ChildTable and ChildField hold the referenced table and
			// column. Keyno orders the columns of multi-column keys.
			const string sql =
				"SELECT   object_name(fkeyid) as [ParentTable],  parent.name as [ParentField],  object_name(rkeyid) as [ChildTable],  child.name as [ChildField]" +
				" FROM sysforeignkeys, syscolumns parent, syscolumns child" +
				" WHERE sysforeignkeys.fkeyid = parent.id and      sysforeignkeys.fkey = parent.colid and      sysforeignkeys.rkeyid = child.id and      sysforeignkeys.rkey = child.colid and      fkeyid = object_id(@TableName)" +
				" Order By Keyno";

			SqlParameter sqlParameter = new SqlParameter("@TableName", tableName);
			return GetDataSet(sql, new SqlParameter[] { sqlParameter }, false, connectionString);
		}

		public static DataSet GetViewNames(string connectionString)
		{
			// Type 'V' selects views, and names beginning with SYS are left out.
			const string sql = "SELECT * FROM SysObjects WHERE Type = 'V' AND NAME NOT LIKE 'SYS%'";
			return GetDataSet(sql, null, false, connectionString);
		}

		/// <summary>
		/// Returns false only for a null or empty name; otherwise it returns true whether or not
		/// any session was ended. ClearAllPools first discards this process's pooled connections,
		/// so none are left holding sessions that are about to be killed.
		/// </summary>
		public static bool KillDatabaseConnections(string databaseName, string connectionString)
		{
			if (string.IsNullOrEmpty(databaseName))
			{
				return false;
			}

			SqlConnection.ClearAllPools();

			using (SqlConnection sqlConnection = new SqlConnection(connectionString))
			{
				sqlConnection.Open();

				try
				{
					DataSet ds = new DataSet();

					SqlCommand sqlCommand = sqlConnection.CreateCommand();
					sqlCommand.CommandText = "SP_WHO";
					sqlCommand.CommandType = CommandType.StoredProcedure;

					SqlDataAdapter dataAdapter = new SqlDataAdapter();
					dataAdapter.SelectCommand = sqlCommand;
					dataAdapter.Fill(ds);

					// The same command object is reused: it is switched to text, cleared, and then
					// built up into one batch with a KILL for each matching session, for example
					// "KILL 53;\r\nKILL 57;\r\n". Nothing runs if no session matched. A session
					// cannot kill itself, so this connection must not be using the target
					// database; the callers here pass a master connection string.
					sqlCommand.CommandType = CommandType.Text;
					sqlCommand.CommandText = string.Empty;

					foreach (DataRow dataRow in ds.Tables[0].Rows)
					{
						string currentDatabaseName = DataSetUtils.ReadValueAsString(dataRow, "dbname");
						string spid = DataSetUtils.ReadValueAsString(dataRow, "spid");

						if (StringUtils.AreCaseInsensitiveEquals(currentDatabaseName.Trim(), databaseName) && !string.IsNullOrEmpty(spid))
						{
							sqlCommand.CommandText += "KILL " + spid + ";\r\n";
						}
					}

					if (!string.IsNullOrEmpty(sqlCommand.CommandText))
					{
						sqlCommand.ExecuteNonQuery();
					}
				}
				finally
				{
					sqlConnection.Close();
				}
			}

			return true;
		}

		/// <summary>
		/// Returns an empty string on success, or when the files are already in newFileDirectory.
		/// Otherwise it returns the message of the exception thrown while detaching, moving or
		/// attaching; errors before that point propagate. File information is read before the
		/// detach, because the detached database can no longer be queried for its files.
		/// </summary>
		public static string MoveDatabase(string databaseName, string newFileDirectory, string connectionString)
		{
			string masterConnectionString = ChangeConnectionStringDatabaseToMaster(connectionString);

			DataSet databaseFileInformation = GetDatabaseFileInformation(databaseName, masterConnectionString);

			KillDatabaseConnections(databaseName, masterConnectionString);

			string currentFileDirectory = string.Empty;

			if (databaseFileInformation.Tables[0].Rows.Count > 0)
			{
				// Only the first file's directory is taken as the current one. The "FileName"
				// lookup finds the Filename column because DataTable column names fall back to a
				// case-insensitive match.
				string currentFileName = databaseFileInformation.Tables[0].Rows[0]["FileName"].ToString().Trim();
				currentFileDirectory = Path.GetDirectoryName(currentFileName);
			}

			if (!Directory.Exists(newFileDirectory))
			{
				Directory.CreateDirectory(newFileDirectory);
			}

			// The comparison is ordinal, so "D:\Data\" and "D:\Data" count as different.
			if (newFileDirectory == currentFileDirectory)
			{
				return string.Empty;
			}

			using (SqlConnection sqlConnection = new SqlConnection(masterConnectionString))
			{
				sqlConnection.Open();

				try
				{
					SqlCommand sqlCommand = sqlConnection.CreateCommand();

					try
					{
						// Passing 'true' as the second argument skips UPDATE STATISTICS before
						// detaching.
						sqlCommand.CommandText = @"EXEC sp_detach_db '" + EscapeSqlLiteral(databaseName) + "', 'true'";
						sqlCommand.CommandType = CommandType.Text;
						sqlCommand.ExecuteNonQuery();

						foreach (DataRow row in databaseFileInformation.Tables[0].Rows)
						{
							string destFileName = newFileDirectory + "\\" + Path.GetFileName(row["FileName"].ToString().Trim());
							string currentFileName = row["FileName"].ToString().Trim();

							// File.Move runs in this process, so the paths must be reachable here
							// as well as from the server. If a move fails, the database stays
							// detached and the message is returned.
							File.Move(currentFileName, destFileName);
						}

						StringBuilder stringBuilder = new StringBuilder();
						stringBuilder.Append(@"EXEC sp_attach_db @dbname = N'");
						stringBuilder.Append(EscapeSqlLiteral(databaseName));
						stringBuilder.Append(@"'," + "\r\n");

						// Files are attached as @filename1, @filename2 and so on in sysfiles
						// order, for example @filename1 = N'D:\New\db.mdf', then @filename2 =
						// N'D:\New\db_log.ldf'. The comma is left off after the last one.
						for (int i = 0; i < databaseFileInformation.Tables[0].Rows.Count; i++)
						{
							stringBuilder.Append(@"    @filename");
							stringBuilder.Append(i + 1);
							stringBuilder.Append(@" = N'");
							stringBuilder.Append(EscapeSqlLiteral(newFileDirectory + "\\" + Path.GetFileName(databaseFileInformation.Tables[0].Rows[i]["FileName"].ToString().Trim())));
							stringBuilder.Append(@"'");

							if (i != databaseFileInformation.Tables[0].Rows.Count - 1)
							{
								stringBuilder.Append(",\r\n");
							}
						}

						sqlCommand.CommandText = stringBuilder.ToString().Trim();
						sqlCommand.CommandType = CommandType.Text;
						sqlCommand.ExecuteNonQuery();
					}
					catch (Exception exception)
					{
						return exception.Message;
					}
				}
				finally
				{
					sqlConnection.Close();
				}
			}

			return string.Empty;
		}

		public static bool RestoreDatabase(string databaseName, string connectionString, string inputFilename)
		{
			return RestoreDatabase(databaseName, connectionString, inputFilename, 300);
		}

		/// <summary>
		/// Returns false only when this process cannot find inputFilename; otherwise it returns
		/// true or throws. Sessions on the database are ended before the restore runs.
		/// </summary>
		public static bool RestoreDatabase(string databaseName, string connectionString, string inputFilename, int commandTimeout)
		{
			if (!File.Exists(inputFilename))
			{
				return false;
			}

			string masterConnectionString = ChangeConnectionStringDatabaseToMaster(connectionString);
			KillDatabaseConnections(databaseName, masterConnectionString);

			// This connects to master too, so that this session does not use the target database.
			using (SqlConnection sqlConnection = new SqlConnection(masterConnectionString))
			{
				sqlConnection.Open();

				try
				{
					SqlCommand sqlCommand = sqlConnection.CreateCommand();
					sqlCommand.CommandType = CommandType.Text;
					sqlCommand.CommandTimeout = commandTimeout;

					sqlCommand.CommandText = string.Format(
						"DECLARE @FileName varchar(400); SET @FileName = '{0}'; RESTORE DATABASE [{1}] FROM DISK = @FileName;",
						EscapeSqlLiteral(inputFilename), EscapeSqlIdentifier(databaseName));

					sqlCommand.ExecuteNonQuery();

					return true;
				}
				finally
				{
					sqlConnection.Close();
				}
			}
		}
	}
}
