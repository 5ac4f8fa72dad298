/*
 * Makes sure a SQL Server database exists and reports progress as text through the caller's
 * callback. It builds a connection string and tries to open it. If the open fails, it creates the
 * database by importing a bacpac file. The result pairs the connection string with whether a new
 * database was created; any failure yields an empty string and false.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Dac;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using DalvaRen;
using System;
using System.Threading.Tasks;

namespace BrariNia.Services
{
    internal class DatabaseService
    {
        internal async Task<(string connectionString, bool created)> CreateDatabaseAsync(string databaseServerName, string databaseName, 
            string userName, string encryptedUserPassword, string databaseFilePathName, Action<string> callback)
        {
            try
            {
                var connectionString = string.Empty;
                // A blank or whitespace-only user name selects integrated security. Otherwise the
                // stored password is decrypted and embedded in the string.
                if (string.IsNullOrWhiteSpace(userName))
                {
                    connectionString = $"Data Source={databaseServerName};Initial Catalog={databaseName};Integrated Security=True;MultipleActiveResultSets=true;TrustServerCertificate=True;Max Pool Size=500;";
                }
                else
                {
                    string UserPassword = EncryptPassword.ToInsecureString(EncryptPassword.DecryptString(encryptedUserPassword));
                    connectionString = $"Data Source={databaseServerName};Initial Catalog={databaseName};Integrated Security=False;User ID={userName};Password={UserPassword};MultipleActiveResultSets=true;TrustServerCertificate=True;Max Pool Size=500;";
                }

                var exists = false;
                // A successful open is the only existence test. Any exception is swallowed and
                // leads to the import path, whether the database is missing, the server is
                // unreachable or the login is rejected.
                try
                {
                    using (var connection = new SqlConnection(connectionString))
                    {
                        await connection.OpenAsync();

                        exists = true;
                    }
                }
                catch (Exception)
                {

                }
                if (exists)
                {
                    callback.Invoke("Database already exists, we're using it.");
                    // False here means an existing database is being reused, not a failure; the
                    // connection string is still valid.
                    return (connectionString, false);
                }

                callback.Invoke($"Creating database '{databaseName}'...");
                // The bacpac import is synchronous, so it runs on a thread-pool task while this
                // method awaits it.
                await Task.Run(() =>
                {
                    using (BacPackage bacpac = BacPackage.Load(databaseFilePathName))
                    {
                        var service = new DacServices($"Server={databaseServerName};Database={databaseName};TrustServerCertificate=True;Max Pool Size=500;Trusted_Connection=True;MultipleActiveResultSets=true");
                        service.ImportBacpac(bacpac, databaseName, new DacImportOptions());
                    }
                });
                callback.Invoke($"Successfully created database '{databaseName}'.");
                return (connectionString, true);
            }
            catch (Exception ex)
            {
                // The callback receives the full exception text. Callers can recognise failure by
                // the empty connection string.
                callback.Invoke($"Failed creating database. Ex={ex}");
                return (string.Empty, false);
            }
        }
    }
}
