/*
 * Describes one schema migration: the schema version it starts from and the SQL statements to run,
 * refusing a null statement list when constructed.
 */
using System.Collections.Generic;

namespace Torbeno.Mobile.Data
{
    public class DatabaseMigration
    {
        public int RequiredSchemaVersion { get; protected set; }
        public IList<string> Statements { get; protected set; }

        public DatabaseMigration(int requiredSchemaVersion, IList<string> statements)
            : base()
        {
            if (null == statements)
                throw new System.ArgumentNullException("statements");

            RequiredSchemaVersion = requiredSchemaVersion;
            Statements = statements;
        }
    }
}
