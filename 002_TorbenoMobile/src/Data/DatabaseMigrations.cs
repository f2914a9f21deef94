/*
 * Lists every schema migration as SQL text, each keyed by the schema version it upgrades from.
 * DatabaseManager rejects duplicate versions, runs each migration whose version is at or above the
 * stored user_version in ascending order, and after each one stores that migration's version plus
 * one.
 */
using System.Collections.Generic;

namespace Torbeno.Mobile.Data
{
  public class DatabaseMigrations
  {
    public DatabaseMigrations() {}

    /// <summary>
    /// Migration 0 creates the rendering, file-extract and snag-localization tables with their
    /// indexes, taking a fresh database to version 1. Migration 1 adds the image_rotation column,
    /// leaving version 2. Any new entry needs a version number not used before.
    /// </summary>
    public static readonly IEnumerable<DatabaseMigration> All = new List<DatabaseMigration> {
        new DatabaseMigration(0, new[] {
            // --------------------------------
            @"
CREATE TABLE IF NOT EXISTS ""renderings""(
""id"" integer primary key autoincrement not null,
""marking_position_json"" text,
""view_marking_rect_json"" text,
""image_size_json"" text not null,
""view_rect_json"" text not null,
""view_angle"" float not null,
""view_scale"" float not null,
""render_scale"" float not null,
""timestamp_created"" text not null
)",@"
CREATE TABLE IF NOT EXISTS ""file_extracts""(
""id"" integer primary key autoincrement not null,
""file_id"" integer not null,
""rendering_id"" integer not null,
""timestamp_created"" text not null,
FOREIGN KEY(rendering_id) REFERENCES renderings(id)
)",@"
CREATE TABLE IF NOT EXISTS ""snag_localizations""(
""id"" integer primary key autoincrement not null,
""local_image_id"" integer not null,
""file_extract_id"" integer not null,
""timestamp_created"" text not null,
FOREIGN KEY(file_extract_id) REFERENCES file_extracts(id)
)",@"
CREATE INDEX IF NOT EXISTS ""idx_snag_localizations"" on ""snag_localizations""(""local_image_id"", ""file_extract_id"")
",@"
CREATE UNIQUE INDEX IF NOT EXISTS ""uidx_snag_localizations_local_image_id"" on ""snag_localizations""(""local_image_id"")
",@"
CREATE INDEX IF NOT EXISTS ""idx_file_extracts"" on ""file_extracts""(""file_id"", ""rendering_id"")
"
          }),
        new DatabaseMigration(1, new[] {
            // --------------------------------
@"ALTER TABLE ""renderings"" ADD COLUMN ""image_rotation"" integer",
          })
    };
  }
}
