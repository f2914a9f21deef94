using System;
using System.Linq;
using System.Threading.Tasks;

namespace Torbeno.Mobile.Data
{
    public class DatabaseManager
    {
        public DatabaseManager() {}

        public Task InitializeAsync(IDatabase db)
        {
            return SetSchemaVersionAsync(db, 0);
        }

        /// <summary>
        /// Checks that no two migrations share a version, then runs every migration at or above the
        /// stored version in ascending order.
        /// </summary>
        public async Task RunAnyMigrationsAsync(IDatabase db)
        {
            try
            {
                // create lookup dictionary, and complain if we have seen key before 
                DatabaseMigrations.All.ToDictionary(o => o.RequiredSchemaVersion);
            } catch (ArgumentException e)
            {
                // ToDictionary throws ArgumentException on a duplicate key, which is reported here
                // as a version conflict.
                throw new InvalidOperationException("Schema version conflict", e);
            }


            var schemaVersion = await GetSchemaVersionAsync(db);

            // A fresh database reads user_version 0, so migration 0 runs first; after migration N
            // the version is N+1, so it is not run again.
            foreach (var migration in DatabaseMigrations.All
                .Where(dm => dm.RequiredSchemaVersion >= schemaVersion)
                .OrderBy(dm => dm.RequiredSchemaVersion))
            {
                foreach (string statement in migration.Statements) {
                    await db.ExecuteAsync(statement);
                }
                // The version is saved after each migration, so a failure later resumes at the
                // first migration that did not finish.
                await SetSchemaVersionAsync(db, migration.RequiredSchemaVersion + 1);
            }
        }

        // From: https://www.sqlite.org/pragma.html#pragma_user_version
        // PRAGMA schema.user_version = <schema-version-value>;
        // PRAGMA schema.user_version;
        // The user-version is an integer that is available to applications to use however they want.
        // SQLite makes no use of the user-version itself.  
        // The user-version value is stored in the database, presumably to facilitate automatic restore of the schema version after VACUUM operations. 
        // Because the user-version is not used internally by SQLite, 
        // it may be used by applications for any purpose. 
        // For example, after populating an application database with a new schema or after upgrading a schema, 
        // the application could store a schema-identifying checksum or serial number in the user-version field. 
        // This identifying information could be used later to verify that the database really has one of the expected schemas.

        private Task<int> GetSchemaVersionAsync(IDatabase db)
        {
            return db.ExecuteScalarAsync<int>("PRAGMA user_version");
        }

        private Task SetSchemaVersionAsync(IDatabase db, int userVersion)
        {
            return db.ExecuteAsync("PRAGMA user_version = " + userVersion);
        }
    }
}
