/*
 * Defines the Entity Framework context for the client's local SQLite database and the two row
 * types it maps. Each context opens a SQLite file in the local application-data folder. The schema
 * is not created by Entity Framework; it expects the LinkedAccounts and Settings tables to exist
 * already. DBLinkedAccount converts to and from the LinkedAccount type used elsewhere in the
 * client.
 */
using Obvilin.RemoteStatus.Common.Communication;
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.SQLite;
using System.IO;

namespace Obvilin.RemoteStatus.Client.Database
{
    public class DatabaseContext : DbContext
    {
        private const string _databaseFile = "database.db";
        private const string _databaseFileConnectionString = @"Data Source=.\" + _databaseFile;

        private static DbConnection _keepAliveConnection;

        static DatabaseContext()
        {
            // A null initializer stops Entity Framework from creating or checking the schema when
            // a context is first used; the tables come from DatabaseOperations instead.
            System.Data.Entity.Database.SetInitializer<DatabaseContext>(null);
        }

        /// <summary>
        /// The context owns the new connection and closes it when disposed.
        /// </summary>
        public DatabaseContext()
            : base(CreateConnection(), contextOwnsConnection: true)
        {
        }

        /// <summary>
        /// Lets a caller pass an open connection; with contextOwnsConnection false, disposing the
        /// context leaves that connection open for the caller to reuse.
        /// </summary>
        internal DatabaseContext(DbConnection dbConnection, bool contextOwnsConnection)
            : base(dbConnection, contextOwnsConnection)
        {
        }

        internal static DbConnection CreateConnection()
        {
            // BinaryGUID = false stores Guid values as text, matching the TEXT columns that
            // DatabaseOperations creates for the ID fields.
            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = Path.Combine(LocalAppDataFolder.FolderPath, _databaseFile),
                BinaryGUID = false,
            };
            return new SQLiteConnection(builder.ToString());
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // nameof yields "LinkedAccounts" and "Settings", which must match the table names in
            // the CREATE TABLE statements; renaming a DbSet property renames the mapped table too.
            modelBuilder.Entity<DBLinkedAccount>().HasKey(la => la.LinkedAccountID).ToTable(nameof(LinkedAccounts));
            modelBuilder.Entity<DBSetting>().HasKey(s => s.SettingID).ToTable(nameof(Settings));
            // A setting row with a null SettingKey fails Entity Framework validation on save, even
            // though the SQL column itself allows null.
            modelBuilder.Entity<DBSetting>().Property(s => s.SettingKey).IsRequired();
        }

        public virtual DbSet<DBLinkedAccount> LinkedAccounts { get; set; }
        public virtual DbSet<DBSetting> Settings { get; set; }
    }

    public class DBSetting
    {
        public long SettingID { get; set; }
        public string SettingKey { get; set; }
        public string SettingValue { get; set; }

        public DBSetting() { }
    }

    public class DBLinkedAccount
    {
        public long LinkedAccountID { get; set; }
        public string ObvilinAccount { get; set; }
        public string SavedCertificateThumbprint { get; set; }
        public string BackendAuthority { get; set; }
        public Guid ActualAccountID { get; set; }
        public Guid RemoteStatusAccountID { get; set; }
        public Guid AccessClientID { get; set; }

        public static DBLinkedAccount FromLinkedAccount(LinkedAccount account)
        {
            // LinkedAccountID is not set, so it stays 0 and the key is left for the database to
            // assign when the row is inserted.
            return new DBLinkedAccount
            {
                ObvilinAccount = account.ObvilinAccount,
                SavedCertificateThumbprint = account.SavedCertificateThumbprint,
                BackendAuthority = account.BackendAuthority,
                ActualAccountID = account.ActualAccountID,
                RemoteStatusAccountID = account.RemoteStatusAccountID,
                AccessClientID = account.AccessClientID
            };
        }

        public LinkedAccount ToLinkedAccount()
        {
            // The row's key is not carried over, because LinkedAccount has no matching member in
            // this mapping.
            return new LinkedAccount
            {
                ObvilinAccount = ObvilinAccount,
                SavedCertificateThumbprint = SavedCertificateThumbprint,
                BackendAuthority = BackendAuthority,
                ActualAccountID = ActualAccountID,
                RemoteStatusAccountID = RemoteStatusAccountID,
                AccessClientID = AccessClientID
            };
        }

        public DBLinkedAccount() { }
    }
}
