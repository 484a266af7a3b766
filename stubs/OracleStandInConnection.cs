using Microsoft.Data.Sqlite;

namespace StingrayDbMasking.Oracle.StandIn;

/// <summary>
/// Stand-in for an Oracle database, which does not run on these machines; for the example and the
/// tests only. An in-memory SQLite database loaded from sample.sql: the dictionary views that the
/// provider reads are plain tables, and each Oracle schema is an attached database. It is opened
/// as the named user, and its commands are OracleStandInCommand. It does not redact query results.
/// </summary>
public sealed class OracleStandInConnection(string user) : SqliteConnection("Data Source=:memory:")
{
    public override void Open()
    {
        base.Open();
        using var load = base.CreateCommand();
        load.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample.sql"));
        load.ExecuteNonQuery();
    }

    public override SqliteCommand CreateCommand() => new OracleStandInCommand(user) { Connection = this };
}
