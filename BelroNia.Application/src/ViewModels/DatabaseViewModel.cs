/*
 * Holds the settings for a SQL Server connection together with the results of checking it, such as
 * permissions, ownership, the database list and migration state, with several results kept as
 * nullable flags. CreateConnectionString turns this object's own server, database and credential
 * fields into a connection string.
 */
using Microsoft.Data.SqlClient;

namespace BelroNia.Application.ViewModels
{
    public class DatabaseViewModel
    {
        public DatabaseViewModel() { DatabaseResult = new List<string>(); Databases = new List<string>(); DatabaseUser = new DatabaseUserViewModel(); CommandText = string.Empty; Password = string.Empty; UserId = string.Empty; }
        public bool? IsConnection { get; set; }
        public bool? HasReadPermission { get; set; }
        public bool? HasWritePermission { get; set; }
        public bool? IsAdmin { get; set; }
        public bool MigrationNeeded { get; set; }
        public List<string> DatabaseResult { get; set; } = new List<string>();
        public string CommandText { get; set; }
        public List<string> Databases { get; set; } = new List<string>();
        public bool IsNewDatabase { get; set; }
        public DatabaseUserViewModel DatabaseUser { get; set; } = new DatabaseUserViewModel();
        public string ConnectionStatus { get; set; }
        public string Password { get; set; } = string.Empty;
        /// <summary>
        /// Set independently; nothing here keeps it equal to Password.Length.
        /// </summary>
        public int PasswordLength { get; set; }
        public string UserId { get; set; } = string.Empty;
        public bool IsWindowsAuthentication { get; set; }
        public string DatabaseName { get; set; }
        public string ServerName { get; set; }
        public bool? IsOwner { get; set; }

        /// <summary>
        /// SqlConnectionStringBuilder quotes each value as needed. When IsWindowsAuthentication is
        /// set, the string uses Integrated Security and ignores UserId and Password; otherwise
        /// those two are sent as SQL login credentials. The settings on DatabaseUser are never
        /// consulted.
        /// </summary>
        public string CreateConnectionString()
        {
            SqlConnectionStringBuilder connectionBuilder = new SqlConnectionStringBuilder()
            {
                DataSource = ServerName,
                InitialCatalog = DatabaseName
            };

            if (IsWindowsAuthentication)
            {
                connectionBuilder.IntegratedSecurity = true;
            }
            else
            {
                connectionBuilder.UserID = UserId;
                connectionBuilder.Password = Password;
            }

            return connectionBuilder.ConnectionString;
        }
    }
}
