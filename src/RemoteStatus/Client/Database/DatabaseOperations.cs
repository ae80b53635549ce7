/*
 * Builds and upgrades the client's SQLite schema through a list of named, run-once operations
 * recorded in a DatabaseOperations table. On each call it opens its own connection, reads the
 * existing table names from sqlite_master, and creates the DatabaseMeta and DatabaseOperations
 * bookkeeping tables if they are absent. It then runs, in a fixed order, every operation whose
 * name is not yet recorded, adding a row for each one that reports success. That order matters:
 * the linked-accounts migration writes into the LinkedAccounts table, which must exist first.
 */
using Obvilin.RemoteStatus.Client.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;

namespace Obvilin.RemoteStatus.Client.Database
{
    public static class DatabaseOperations
    {
        private enum OperationOutcome { Failure = 0, Success = 1 }

        private static readonly DateTime _unixEpoch = new DateTime(1970, 1, 1);

        public static void CreateAndMigrateDatabaseIfNotExists(DatabaseContext ctx)
        {
            // A separate connection is used, so the ctx argument is not consulted.
            using var connection = DatabaseContext.CreateConnection();
            connection.Open();

            var command = connection.CreateCommand();
            // Table names from sqlite_master decide which bookkeeping tables are missing; other
            // entries there are ignored.
            command.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";
            using (var reader = command.ExecuteReader())
            {
                var table = new DataTable();
                table.Load(reader);

                var existingTables = new HashSet<string>();
                foreach (var row in table.AsEnumerable())
                {
                    // The pattern check skips rows whose name is null or not a string instead of
                    // throwing.
                    if (row[0] is string s)
                        existingTables.Add(s);
                }

                if (!existingTables.Contains("DatabaseMeta"))
                {
                    CreateDatabaseMetaTable(connection);
                }

                if (!existingTables.Contains(nameof(DatabaseOperations)))
                {
                    CreateDatabaseOperationsTable(connection);
                }

                PerformPendingOperations(connection);
            }
        }

        private static void PerformPendingOperations(DbConnection conn)
        {
            var selectOpCmd = conn.CreateCommand();
            selectOpCmd.CommandText = "SELECT RanTime, OperationName FROM DatabaseOperations";

            var executedOperations = new HashSet<string>();

            // An operation that has already run is reported as successful without running again.
            // One that returns Failure is not recorded, so it will be tried again on the next
            // call.
            OperationOutcome PerformOperation(string opName, Func<DbConnection, OperationOutcome> op)
            {
                if (executedOperations.Contains(opName))
                    return OperationOutcome.Success;

                var opRes = op(conn);
                if (opRes == OperationOutcome.Success)
                {
                    var insertOpCmd = conn.CreateCommand();
                    insertOpCmd.CommandText = "INSERT INTO DatabaseOperations (RanTime, OperationName, RanVersion) VALUES (?, ?, ?)";
                    // The row stores the current UTC time in Unix seconds, the operation name and
                    // the console version that ran it.
                    insertOpCmd.Parameters.Add(new SQLiteParameter { Value = ToUnixTime(DateTime.UtcNow) });
                    insertOpCmd.Parameters.Add(new SQLiteParameter { Value = opName });
                    insertOpCmd.Parameters.Add(new SQLiteParameter { Value = Constants.RemoteStatusConsoleVersion });
                    insertOpCmd.ExecuteNonQuery();
                }
                return opRes;
            }

            using (var reader = selectOpCmd.ExecuteReader())
            {
                var table = new DataTable();
                table.Load(reader);

                foreach (var row in table.AsEnumerable())
                {
                    var opName = row.Field<string>("OperationName");

                    // Only the names matter for skipping; RanTime is selected but not used.
                    executedOperations.Add(opName);
                }
            }

            // Names are the keys in DatabaseOperations, so renaming an entry makes it run again.
            // New steps go at the end with a fresh name. The returned outcomes are not checked
            // here.
            PerformOperation("CreateLinkedAccountsTable", OpCreateLinkedAccountsTable);
            PerformOperation("MigrateJsonLinkedAccounts", OpMigrateJsonLinkedAccounts);
            PerformOperation("CreateSettingsTable", OpCreateSettingsTable);
        }

        private static OperationOutcome OpMigrateJsonLinkedAccounts(DbConnection conn)
        {
            // The context borrows conn without owning it, so disposing the context here does not
            // close the connection that later operations still use.
            using var ctx = new DatabaseContext(conn, false);

            var jsonSettings = SavedSettings.GetOldSettingsForMigration();

            if (jsonSettings.LinkedAccounts.Any())
            {
                foreach (var acc in jsonSettings.LinkedAccounts)
                {
                    var dbAccount = DBLinkedAccount.FromLinkedAccount(acc);

                    var backendCert = LinkedObvilinAccount.GetMatchingRemoteStatusCertificate(dbAccount.SavedCertificateThumbprint);
                    // An account whose saved thumbprint finds no matching certificate is skipped
                    // and never copied into the table.
                    if (backendCert is null)
                    {
                        continue;
                    }

                    ctx.LinkedAccounts.Add(dbAccount);
                }

                // Saved in one call after the loop; nothing is written when the old settings list
                // no accounts.
                ctx.SaveChanges();
            }

            // Success is returned even when accounts were skipped, so the migration is recorded
            // and never retried.
            return OperationOutcome.Success;
        }

        private static OperationOutcome OpCreateLinkedAccountsTable(DbConnection conn)
        {
            var command = conn.CreateCommand();
            // The column names must match the DBLinkedAccount properties so the Entity Framework
            // mapping can read and write them.
            command.CommandText = "CREATE TABLE LinkedAccounts (LinkedAccountID INTEGER PRIMARY KEY, ObvilinAccount TEXT, SavedCertificateThumbprint TEXT,BackendAuthority TEXT, ActualAccountID TEXT, RemoteStatusAccountID TEXT, AccessClientID TEXT)";
            command.ExecuteNonQuery();

            return OperationOutcome.Success;
        }

        private static OperationOutcome OpCreateSettingsTable(DbConnection conn)
        {
            var command = conn.CreateCommand();
            command.CommandText = "CREATE TABLE Settings (SettingID INTEGER PRIMARY KEY, SettingKey TEXT, SettingValue TEXT)";
            command.ExecuteNonQuery();

            return OperationOutcome.Success;
        }

        private static void CreateDatabaseOperationsTable(DbConnection conn)
        {
            var command = conn.CreateCommand();
            // The bookkeeping table used by PerformPendingOperations to decide which named
            // operations have already run.
            command.CommandText = "CREATE TABLE DatabaseOperations (id INTEGER PRIMARY KEY, RanTime INT, OperationName TEXT, RanVersion TEXT)";
            command.ExecuteNonQuery();
        }
        /// <summary>
        /// Gives whole seconds since the epoch, dropping any fraction; for example, one day after
        /// the epoch gives 86400.
        /// </summary>
        private static int ToUnixTime(DateTime dateTime) => (int)(dateTime - _unixEpoch).TotalSeconds;

        private static void CreateDatabaseMetaTable(DbConnection conn)
        {
            var command = conn.CreateCommand();
            // Created only when absent, so its single row records when the database was first
            // built and by which console version.
            command.CommandText = "CREATE TABLE DatabaseMeta (id INTEGER PRIMARY KEY, CreationTime INT, Version TEXT)";
            command.ExecuteNonQuery();

            // The same command object is reused; the two positional "?" placeholders are filled in
            // the order the parameters are added.
            command.CommandText = "INSERT INTO DatabaseMeta (CreationTime, Version) VALUES (?, ?)";
            command.Parameters.Add(new SQLiteParameter { Value = ToUnixTime(DateTime.UtcNow) });
            command.Parameters.Add(new SQLiteParameter { Value = Constants.RemoteStatusConsoleVersion });
            command.ExecuteNonQuery();
        }
    }
}
