/*
 * Runs DatabaseManager against a SQLite file in the temp folder. It initializes the schema and
 * runs the migrations twice, then checks three things through SQL: the stored schema version, that
 * a row inserted between the runs survives the second run, and that a table from the migrations
 * exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using Torbeno.Mobile.Data;
using Xunit;

namespace TorbenoMobile.Tests
{
    // The space database (db/main.sqlite): the schema comes from the migrations, run once each.
    public class DatabaseMigrationTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own file name, so runs do not share a database; Dispose
        /// deletes the file.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), "migrations-" + Guid.NewGuid().ToString("N") + ".sqlite");

        public void Dispose()
        {
            File.Delete(file);
        }

        [Fact]
        public async Task FreshDatabaseGetsEveryMigrationOnceAndTheNextVersion()
        {
            // The highest required version across all migrations. After they run, user_version is
            // one more: for example, a highest version of 7 is stored as 8.
            int last = DatabaseMigrations.All.Max(m => m.RequiredSchemaVersion);
            using (var db = new DatabaseWP8(new SQLiteConnection(file)))
            {
                var manager = new DatabaseManager();
                await manager.InitializeAsync(db);
                await manager.RunAnyMigrationsAsync(db);
                await db.ExecuteAsync("INSERT INTO renderings (image_size_json, view_rect_json, view_angle, view_scale, render_scale, timestamp_created) VALUES (?, ?, ?, ?, ?, ?)",
                    "{}", "{}", 0.0, 1.0, 1.0, "2026-01-01");

                // A second start finds the stored version and runs nothing again, so the row stays.
                await manager.RunAnyMigrationsAsync(db);

                // The version that makes the second run skip every migration.
                Assert.Equal(last + 1, await db.ExecuteScalarAsync<int>("PRAGMA user_version"));
                Assert.Equal(1, await db.ExecuteScalarAsync<int>("SELECT count(*) FROM renderings"));
                Assert.Equal(1, await db.ExecuteScalarAsync<int>("SELECT count(*) FROM sqlite_master WHERE name = 'file_extracts'"));
            }
        }
    }
}
