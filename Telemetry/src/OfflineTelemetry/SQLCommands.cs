/*
 * Holds the SQL text that TelemetryDB runs against its single OfflineTelemetry table, with values
 * bound through the @Entry, @ID and @Limit parameters.
 */
namespace Telemetry.OfflineTelemetry
{
    public static class SQLCommands
    {
        public static readonly string CreateTable =
            "CREATE TABLE OfflineTelemetry( " +
            "Id INTEGER PRIMARY KEY NOT NULL, " +
            "TelemetryEntry TEXT NOT NULL); ";

        /// <summary>
        /// The second statement returns the new row's Id, because an INTEGER PRIMARY KEY column is
        /// SQLite's rowid.
        /// </summary>
        public static readonly string AddEntry =
            "INSERT INTO OfflineTelemetry(TelemetryEntry) VALUES(@Entry);" +
            "select last_insert_rowid();";

        public static readonly string GetEntry =
            "Select Id,TelemetryEntry from OfflineTelemetry LIMIT 1;";

        public static readonly string DeleteEntry =
            "DELETE from OfflineTelemetry WHERE Id  = @ID;";

        public static readonly string DeleteOldestEntries =
            "delete from OfflineTelemetry where Id in (Select Id from OfflineTelemetry LIMIT @Limit)";

        public static readonly string GetCount =
            "SELECT COUNT(*) from OfflineTelemetry";
    }
}
