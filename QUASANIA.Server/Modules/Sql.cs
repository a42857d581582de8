/*
 * Exposes HTTP endpoints under /sql that administer a local SQL Server instance: health check,
 * session and database listings, backup download, restore from upload, creating and reconfiguring
 * a database with a login of the same name, and taking databases offline or online. Each handler
 * opens its own connection to master with the shared connection string, runs one or more
 * statements through Dapper, and returns a status code or a JSON or file response. Most handlers
 * that take a database name check it with IsSafeName first. The create and update handlers end by
 * making the same-named login the database owner, so that login must exist before the owner change
 * runs.
 */
using Nancy;
using Nancy.Json;
using Nancy.ModelBinding;
using Nancy.Responses;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using System;
using NLog;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using static QUASANIA.Server.Models.Sql;

namespace QUASANIA.Server.Modules
{
	public class Sql : NancyModule
	{
		public static Logger Log = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Uses Windows integrated authentication against master, so every statement runs with the
		/// server process's own identity.
		/// </summary>
		const string ConnectionString = "Server=localhost;Database=master;Trusted_Connection=True;";

		public Sql()
		{
			// Keeps JSON property names exactly as declared on the models instead of converting
			// their case.
			JsonSettings.RetainCasing = true;
			StaticConfiguration.DisableErrorTraces = false;
			// Runs the shared request hook and error logger for every route in this module.
			Before += ctx => Shared.BeforeRequest(ctx, Log);
			OnError += (ctx, ex) => Shared.LogError(ctx, ex, Log);

			Get["/sql/"] = d =>
			{
				return "It works";
			};

			/// <summary>
			/// Show sp_who2 results
			/// </summary>
			Get["/sql/connections"] = ListConnections;

			/// <summary>
			/// All databases
			/// </summary>
			Get["/sql/databases/", runAsync: true] = ListDatabases;

			/// <summary>
			/// Backup database
			/// </summary>
			Get["/sql/backup/{database}"] = p =>
			{
				// Errors are logged with the database name and then rethrown, so the module's
				// OnError handler still sees them.
				try
				{
					string database = p.database;
					if (!IsSafeName(database))
						return this.Negotiate.WithStatusCode(HttpStatusCode.BadRequest);
					string path = "";
					Log.Info($"Backup SQL database '{database}'");
					using (IDbConnection db = new SqlConnection(ConnectionString))
					{
						Log.Debug($"Backup database '{database}'");
						// The target is a bare relative file name, so the server decides the
						// folder; COPY_ONLY keeps this backup out of the regular backup chain, and
						// INIT overwrites an earlier file of the same name.
						db.Execute($"BACKUP DATABASE {database} TO DISK = '{database}.bak' WITH COPY_ONLY, INIT;");
						Log.Debug($"Backup database '{database}' completed");
						// Reads the newest msdb backup record for this database to learn the full
						// path the server actually wrote, which the FileStream below needs.
						path = (string)db.ExecuteScalar(
							"SELECT TOP 1 b.physical_device_name FROM msdb.dbo.backupset a JOIN msdb.dbo.backupmediafamily b ON a.media_set_id = b.media_set_id " +
							$"WHERE a.database_name = '{database}' ORDER BY a.backup_finish_date DESC;");
						Log.Debug($"Backup database '{database}' location '{path}'");
					}
					string filename = $"{database}.bak";
					// The stream is handed to StreamResponse through a lambda, so it is read only
					// when the response body is written.
					System.IO.FileStream file = new System.IO.FileStream(path, System.IO.FileMode.Open);
					return new StreamResponse(() => file, MimeTypes.GetMimeType(filename))
						   .AsAttachment(filename);
				}
				catch (Exception ex)
				{
					Log.Error(ex, $"Unable to backup database '{p.database}'");
					throw;
				}
			};

			/// <summary>
			/// Restore database
			/// </summary>
			Post["/sql/restore/{database}", runAsync: true] = async (p, ct) =>
			{
				string database = p.database;
				if (!IsSafeName(database))
					return this.Negotiate.WithStatusCode(HttpStatusCode.BadRequest);
				// GetTempFileName creates an empty file with a unique name; the finally block
				// below deletes it whether or not the restore succeeds.
				string filename = System.IO.Path.GetTempFileName();

				Log.Info("Restore database '" + database + "' via temp file '" + filename + "'");

				try
				{
					using (var fs = System.IO.File.Create(filename))
					{
						// Single throws unless exactly one file was uploaded, so requests with
						// zero or several files fail here.
						await Request.Files.Single().Value.CopyToAsync(fs);
					}

					// update access rule to enable access to that file
					FileSecurity fsecurity = System.IO.File.GetAccessControl(filename);
					// Grants read access to the SQL Server service account, because the RESTORE
					// runs in the server process and not under this web process's identity.
					fsecurity.AddAccessRule(new FileSystemAccessRule(@"NT SERVICE\MSSQLSERVER", FileSystemRights.Read, AccessControlType.Allow));
					System.IO.File.SetAccessControl(filename, fsecurity);

					Log.Debug("Upload stored to temp file. Proceeding to import data.");
					using (IDbConnection db = new SqlConnection(ConnectionString))
					{
						// REPLACE overwrites an existing database of the same name; STATS = 10
						// reports progress every ten percent.
						await db.ExecuteAsync("RESTORE DATABASE [" + database + "] FROM DISK = N'" + filename + "' WITH FILE = 1, REPLACE, STATS = 10;");
						// Makes the login with the database's name the owner of the restored
						// database.
						await db.ExecuteAsync("USE " + database + "; EXEC dbo.sp_changedbowner @loginame = N'" + database + "', @map = false;");
					}
				}
				finally
				{
					System.IO.File.Delete(filename);
				}
				Log.Info("Database '" + database + "' restored!");
				return this.Negotiate.WithStatusCode(HttpStatusCode.OK);
			};

			/// <summary>
			/// Create new database and user
			/// </summary>
			Post["/sql/{database}/{pwd}", runAsync: true] = async (p, ct) =>
			{
				// Size is fixed at 50000 here, so the max-size step below always runs for this
				// route.
				DatabaseSettings database = new DatabaseSettings()
				{
					Name = p.database,
					Size = 50000,
					Password = p.pwd
				};
				// Logs only Name and Size, leaving the password out of the log.
				Log.Debug(new JavaScriptSerializer().Serialize(new { database.Name, database.Size }));
				if (!IsSafeName(database.Name))
					return this.Negotiate.WithStatusCode(HttpStatusCode.BadRequest);

				using (IDbConnection db = new SqlConnection(ConnectionString))
				{
					Log.Debug("Create database '" + database.Name + "'");
					// Returns 409 Conflict when a database with this name already exists, before
					// anything is created.
					if (db.ExecuteScalar<int>("SELECT COUNT(*) from sys.databases WHERE name = @Name;", new { database.Name }) > 0)
					{
						return this.Negotiate.WithStatusCode(HttpStatusCode.Conflict);
					}

					Log.Debug("CREATE DATABASE [" + database.Name + "] ON PRIMARY (NAME = N'" + database.Name + "', FILENAME = N'C:\\db\\" + database.Name + ".mdf', SIZE = 10240KB, FILEGROWTH = 5120KB) LOG ON (NAME = N'" + database.Name + "_log', FILENAME = N'C:\\dblogs\\" + database.Name + "_log.ldf', SIZE = 1024KB , MAXSIZE = 102400KB, FILEGROWTH = 10%) COLLATE Danish_Norwegian_CI_AS;");
					await db.ExecuteAsync("CREATE DATABASE [" + database.Name + "] ON PRIMARY (NAME = N'" + database.Name + "', FILENAME = N'C:\\db\\" + database.Name + ".mdf', SIZE = 10240KB, FILEGROWTH = 5120KB) LOG ON (NAME = N'" + database.Name + "_log', FILENAME = N'C:\\dblogs\\" + database.Name + "_log.ldf', SIZE = 1024KB , MAXSIZE = 102400KB, FILEGROWTH = 10%) COLLATE Danish_Norwegian_CI_AS;");
					// Simple recovery mode lets the log space be reused after checkpoints instead
					// of keeping it for log backups.
					await db.ExecuteAsync("USE master ALTER DATABASE [" + database.Name + "] SET RECOVERY SIMPLE;");
					// EscapeLiteral doubles single quotes so the password stays inside the quoted
					// literal.
					await db.ExecuteAsync("CREATE LOGIN [" + database.Name + "] WITH PASSWORD='" + EscapeLiteral(database.Password) + "', DEFAULT_DATABASE=[" + database.Name + "], DEFAULT_LANGUAGE=[Norsk], CHECK_EXPIRATION=OFF, CHECK_POLICY=OFF;");
					if (database.Size.HasValue)
					{
						// Caps the data file and the _log file at Size megabytes, for example
						// 50000MB each on this route.
						await db.ExecuteAsync($"ALTER DATABASE {database.Name} MODIFY FILE (NAME = {database.Name}, MAXSIZE = {database.Size}MB); ALTER DATABASE {database.Name} MODIFY FILE (NAME = {database.Name}_log, MAXSIZE = {database.Size.Value}MB);");
					}
					await db.ExecuteAsync("USE " + database.Name + "; EXEC dbo.sp_changedbowner @loginame = N'" + database.Name + "', @map = false;");
				}

				return this.Negotiate.WithStatusCode(HttpStatusCode.OK);
			};

			/// <summary>
			/// Update database and user settings
			/// </summary>
			Put["/sql/{database}", runAsync: true] = async (p, ct) =>
			{
				// Name, Password, Size and ReadOnly come from the request body.
				DatabaseSettings database = this.Bind<DatabaseSettings>();
				if (!IsSafeName(database.Name))
					return this.Negotiate.WithStatusCode(HttpStatusCode.BadRequest);
				using (IDbConnection db = new SqlConnection(ConnectionString))
				{

					// NB: No need to catch exceptions here - we don't do anything specific on errors.

					if (!(db.ExecuteScalar<int>("SELECT COUNT(*) from sys.databases WHERE name = @Name;", new { database.Name }) > 0))
						return this.Negotiate.WithStatusCode(HttpStatusCode.NotFound);


					// if read only (typically after restore) set it read_write
					bool wasReadOnly = db.ExecuteScalar<bool>("SELECT is_read_only FROM sys.databases WHERE name = @Name;", new { database.Name });
					// A read-only database can't be altered, so it is switched to single-user,
					// which rolls back other sessions at once, and then to read/write.
					if (wasReadOnly)
					{
						Log.Debug("DB '" + database.Name + "' was readonly. Closing current connections, set single_user mode and read_write to enable database changes.");
						await db.ExecuteAsync($"ALTER DATABASE {database.Name} SET SINGLE_USER WITH ROLLBACK IMMEDIATE; ALTER DATABASE {database.Name} SET READ_WRITE WITH NO_WAIT;");
					}

					// check for user
					if (db.ExecuteScalar<int>("SELECT COUNT(*) from sys.sql_logins WHERE name = @Name;", new { database.Name }) == 0)
					{
						Log.Info("DB '" + database.Name + "' has no users. Create one with a random password.");
						// Builds a password of 8 to 14 characters: the GUID gives 32 hex digits
						// without dashes, Next(8, 15) picks a length from 8 to 14, and taking it
						// from index 4 ends by index 18 at most, within the 32.
						string password = Guid.NewGuid().ToString().Replace("-", "").Substring(4, new Random().Next(8, 15));
						await db.ExecuteAsync("CREATE LOGIN [" + database.Name + "] WITH PASSWORD='" + password + "', DEFAULT_DATABASE=[" + database.Name + "], DEFAULT_LANGUAGE=[Norsk], CHECK_EXPIRATION=OFF, CHECK_POLICY=OFF;");
					}
					else
					{
						// make sure default db is set (as this may have changed)
						Log.Info("Make sure user " + database.Name + " default database is '" + database.Name + "'");
						// Resets the default database and language of an existing login to the
						// same values used when a login is created.
						await db.ExecuteAsync("ALTER LOGIN [" + database.Name + "] WITH DEFAULT_DATABASE=[" + database.Name + "], DEFAULT_LANGUAGE=[Norsk], CHECK_EXPIRATION=OFF, CHECK_POLICY=OFF;");
					}

					// Update / set login for database
					if (!string.IsNullOrEmpty(database.Password))
					{
						Log.Info("Set DB '" + database.Name + "' password.");
						await db.ExecuteAsync("ALTER LOGIN [" + database.Name + "] WITH PASSWORD='" + EscapeLiteral(database.Password) + "'");
					}

					// Set access
					Log.Info("Set DB '" + database.Name + "' owner to user '" + database.Name + "'");
					// Runs after the login block, so the owner login always exists by this point.
					await db.ExecuteAsync($"USE [{database.Name}]; EXEC dbo.sp_changedbowner @loginame = '{database.Name}', @map = false;");

					// Set max database size
					if (database.Size != null)
					{
						Log.Info($"Shrink '{database.Name}_log' and set maxsize to {database.Size}MB");
						// Shrinks the log file to 1MB first, then caps the data and log files at
						// Size megabytes.
						await db.ExecuteAsync($"USE {database.Name} DBCC SHRINKFILE ({database.Name}_log, 1); "
							+ $"ALTER DATABASE {database.Name} MODIFY FILE (NAME = {database.Name}, MAXSIZE = {database.Size}MB); "
							+ $"ALTER DATABASE {database.Name} MODIFY FILE (NAME = {database.Name}_log, MAXSIZE = {database.Size.Value}MB);");
					}


					// Restores read-only state if it was requested or if the database was
					// read-only on entry; the write step above had temporarily lifted it.
					if (database.ReadOnly == true || wasReadOnly)
					{
						Log.Info("DB '" + database.Name + "' is meant to be readonly. Make sure it is.");
						await db.ExecuteAsync($"ALTER DATABASE {database.Name} SET SINGLE_USER WITH ROLLBACK IMMEDIATE; ALTER DATABASE {database.Name} SET READ_ONLY WITH NO_WAIT;");
					}

					// When ReadOnly is false and the database was read-only on entry, both blocks
					// run: READ_ONLY first, then READ_WRITE, so the database ends read/write. When
					// ReadOnly is null and it was not read-only, neither runs.
					if (database.ReadOnly == false)
					{
						Log.Info("DB '" + database.Name + "' is meant to be read/write. Make sure it is.");
						await db.ExecuteAsync($"ALTER DATABASE {database.Name} SET SINGLE_USER WITH ROLLBACK IMMEDIATE; ALTER DATABASE {database.Name} SET READ_WRITE WITH NO_WAIT;");
					}


					Log.Info("Set DB '" + database.Name + "' to multi_user mode before finishing and closing the connection.");
					// Single-user mode set by any earlier step is undone here so other clients can
					// reconnect.
					await db.ExecuteAsync($"ALTER DATABASE {database.Name} SET MULTI_USER WITH ROLLBACK IMMEDIATE;");
				}

				return this.Negotiate.WithStatusCode(HttpStatusCode.OK);
			};

			/// <summary>
			/// Take a database offline
			/// </summary>
			Put["/sql/{database}/offline", runAsync: true] = async (p, ct) =>
			{
				string database = p.database;
				using (IDbConnection db = new SqlConnection(ConnectionString))
				{
					// Doubling any closing bracket keeps the name inside the bracketed identifier;
					// open sessions get five seconds before being rolled back.
					await db.ExecuteAsync($"ALTER DATABASE [{database.Replace("]", "]]")}] SET OFFLINE WITH ROLLBACK AFTER 5 SECONDS;");
				}
				return this.Negotiate.WithStatusCode(HttpStatusCode.OK);
			};

			/// <summary>
			/// Take a database online
			/// </summary>
			Put["/sql/{database}/online", runAsync: true] = async (p, ct) =>
			{
				string database = p.database;
				using (IDbConnection db = new SqlConnection(ConnectionString))
				{
					await db.ExecuteAsync($"ALTER DATABASE [{database.Replace("]", "]]")}] SET ONLINE;");
				}
				return this.Negotiate.WithStatusCode(HttpStatusCode.OK);
			};
		}

		private static bool IsSafeName(string name)
		{
			// Accepts only a non-empty string made of letters, digits and underscores, for example
			// "shop_01" but not "shop-01" or "a b".
			return !string.IsNullOrEmpty(name) && Regex.IsMatch(name, @"^\w+$");
		}

		private static string EscapeLiteral(string value)
		{
			// Doubles single quotes for use inside a T-SQL string literal, so "it's" becomes
			// "it''s"; null input returns null.
			return value?.Replace("'", "''");
		}

		private object ListConnections(dynamic d)
		{
			using (IDbConnection db = new SqlConnection(ConnectionString))
			{
				// Dapper maps each sp_who2 row onto a Nagios model by column name before the
				// connection is disposed.
				return this.Response
					.AsJson(db.Query<Models.Sql.Nagios>("sp_who2"))
					.WithStatusCode(HttpStatusCode.OK);
			}
		}

		private async Task <object> ListDatabases(dynamic p, CancellationToken ct)
		{
			using (IDbConnection db = new SqlConnection(ConnectionString))
			{
				// ToList reads all rows before the connection closes; the lazy Select then only
				// converts the already-loaded rows, with DATABASE_SIZE cast to long.
				var databases = (await db.QueryAsync("exec sp_databases")).ToList().Select(d => new Models.Sql.Database
				{
					Name = d.DATABASE_NAME,
					Size = (long)d.DATABASE_SIZE
				});
				return this.Response
					.AsJson<IEnumerable<Models.Sql.Database>>(databases)
					.WithStatusCode(HttpStatusCode.OK);
			}
		}
	}
}
