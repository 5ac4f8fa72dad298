/*
 * Builds the SQL Server connection string: Windows authentication when no user name is given,
 * otherwise a SQL login with the decrypted password. Both forms trust the server certificate,
 * allow multiple active result sets and cap the pool at 500 connections.
 */
namespace BrariNia.Tools
{
    using System.Configuration.Install;
    using System.Security.Cryptography.X509Certificates;
    using System.ServiceProcess;
    using DalvaRen;
    using BrariNia;
    using BrariNia.Services;

    public static class DatabaseConnectionstringHelper
    {
        public static string GetConnectionString(string userName, string encryptedUserPassword, string databaseServerName, string databaseName)
        {
            var connectionString = string.Empty;
            // Whitespace-only user names count as absent and select integrated security.
            if (string.IsNullOrWhiteSpace(userName))
            {
                connectionString = $"Data Source={databaseServerName};Initial Catalog={databaseName};Integrated Security=True;MultipleActiveResultSets=true;TrustServerCertificate=True;Max Pool Size=500;";
            }
            else
            {
                string UserPassword = EncryptPassword.ToInsecureString(EncryptPassword.DecryptString(encryptedUserPassword));
                connectionString = $"Data Source={databaseServerName};Initial Catalog={databaseName};Integrated Security=False;User ID={userName};Password={UserPassword};MultipleActiveResultSets=true;TrustServerCertificate=True;Max Pool Size=500;";
            }
            return connectionString;
        }
    }
}
