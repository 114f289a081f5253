// Replaces the maker's QuareFen storage libraries: SQLite connections and the GCM database migrations, over Microsoft.Data.Sqlite.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Firebase.Storage.Migrations;
using QuareFen.Storage.SQLite.Implementation;

namespace QuareFen.Storage.SQLite
{
    public enum ConnectionOptions
    {
        Default
    }

    public class ConnectionStringBuilder
    {
        public string GetConnectionString(string file, ConnectionOptions options) =>
            new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadWriteCreate }.ToString();
    }
}

namespace QuareFen.Storage.SQLite.Implementation
{
    public class SQLiteDbMigrationConnectionProvider
    {
        public SqliteConnection Open(string connectionString)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(new SqliteConnectionStringBuilder(connectionString).DataSource)));
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection;
        }
    }
}

namespace QuareFen.Storage.SQLite.Migrations
{
    public class MigrationService
    {
        private readonly SQLiteDbMigrationConnectionProvider connectionProvider;
        private readonly ILogger logger;

        public MigrationService(SQLiteDbMigrationConnectionProvider connectionProvider, ILogger logger)
        {
            this.connectionProvider = connectionProvider;
            this.logger = logger;
        }

        // Script i (from 0) brings the database to version i + 1; the versions applied are kept in SchemaVersions.
        public void Apply(string connectionString, IReadOnlyList<string> scripts)
        {
            using var connection = connectionProvider.Open(connectionString);
            var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE IF NOT EXISTS SchemaVersions (Version INTEGER PRIMARY KEY, AppliedAt TEXT NOT NULL)";
            command.ExecuteNonQuery();
            command.CommandText = "SELECT COALESCE(MAX(Version), 0) FROM SchemaVersions";
            var current = Convert.ToInt32(command.ExecuteScalar());
            for (var version = current + 1; version <= scripts.Count; version++)
            {
                using var transaction = connection.BeginTransaction();
                var migration = connection.CreateCommand();
                migration.CommandText = scripts[version - 1];
                migration.ExecuteNonQuery();
                migration.CommandText = "INSERT INTO SchemaVersions (Version, AppliedAt) VALUES ($version, $appliedAt)";
                migration.Parameters.AddWithValue("$version", version);
                migration.Parameters.AddWithValue("$appliedAt", DateTime.UtcNow.ToString("O"));
                migration.ExecuteNonQuery();
                transaction.Commit();
                logger.LogInfo($"Database migrated to version {version}.");
            }
        }
    }

    public class MigrationsExecutor
    {
        private readonly MigrationService migrationService;
        private readonly GcmDatabaseDefinitionsProvider definitionsProvider;

        public MigrationsExecutor(MigrationService migrationService, GcmDatabaseDefinitionsProvider definitionsProvider)
        {
            this.migrationService = migrationService;
            this.definitionsProvider = definitionsProvider;
        }

        public void Migrate() => migrationService.Apply(definitionsProvider.ConnectionString, definitionsProvider.Scripts);
    }
}

namespace QuareFen.Firebase.Storage
{
    public record GcmDbContextFactory(string ConnectionString);

    public record GCMStore(GcmDbContextFactory ContextFactory, ILogger Logger);
}

namespace QuareFen.Firebase.Storage.Migrations
{
    public class GcmMigrationsScriptLoader
    {
        public IReadOnlyList<string> Load() => new[]
        {
            "CREATE TABLE Registrations (SenderId TEXT PRIMARY KEY, Token TEXT NOT NULL, CreatedAt TEXT NOT NULL)"
        };
    }

    public class GcmDatabaseDefinitionsProvider
    {
        public GcmDatabaseDefinitionsProvider(GcmMigrationsScriptLoader scriptLoader, string connectionString)
        {
            Scripts = scriptLoader.Load();
            ConnectionString = connectionString;
        }

        public IReadOnlyList<string> Scripts { get; }

        public string ConnectionString { get; }
    }
}
