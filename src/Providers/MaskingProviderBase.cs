/*
 * Provider subclasses describe themselves, read the schema and users, build apply and remove
 * scripts, and preview data; the base class runs those scripts and holds the helpers they share. A
 * schema returned by GetSchemaAsync goes into MaskingPlan.Schema, and ValidRules then checks each
 * rule of the profile against it. Scripts from the Build methods are passed back to
 * ExecuteScriptAsync on a connection. Every helper that touches the connection opens it first if
 * it is not open.
 */
using System.Data.Common;
using StingrayDbMasking.Models;

namespace StingrayDbMasking.Providers;

/// <summary>
/// Base of the database providers: what each one describes and builds, and the ADO.NET helpers
/// they share.
/// </summary>
public abstract class MaskingProviderBase
{
    public abstract DatabaseProviderType Type { get; }
    public abstract string DisplayName { get; }
    public abstract string MaskingTechnology { get; }
    public abstract string Requirements { get; }
    /// <summary>
    /// When this is false, ExecuteScriptAsync runs without a transaction, so statements that ran
    /// before a failure stay in effect.
    /// </summary>
    public virtual bool SupportsTransactionalScripts => true;
    public virtual bool SupportsImpersonatedPreview => true;

    public abstract DbConnection CreateConnection(string connectionString);
    public abstract Task<DatabaseSchema> GetSchemaAsync(DbConnection connection, CancellationToken ct = default);
    public abstract Task<IReadOnlyList<DatabaseUser>> GetUsersAsync(DbConnection connection, CancellationToken ct = default);
    /// <summary>
    /// The Build methods take no connection, so the plan's Schema must already hold the tables that
    /// its rules name.
    /// </summary>
    public abstract MaskingScript BuildApplyScript(MaskingPlan plan);
    public abstract MaskingScript BuildRemoveScript(MaskingPlan plan);
    public abstract Task<DataPreview> PreviewDataAsync(DbConnection connection, MaskingPlan plan, TableInfo table, string asUser, int maxRows, CancellationToken ct = default);

    /// <summary>Runs the script's statements in order, in one transaction where the provider supports it.</summary>
    public async Task ExecuteScriptAsync(DbConnection connection, MaskingScript script, CancellationToken ct = default)
    {
        // The connection must be open before BeginTransactionAsync can start a transaction on it.
        await EnsureOpenAsync(connection, ct);
        // tx is null when transactions are unsupported; await using accepts null and disposes
        // nothing.
        await using var tx = SupportsTransactionalScripts ? await connection.BeginTransactionAsync(ct) : null;
        // If a statement throws, the loop ends early and the commit below never runs.
        foreach (var statement in script.Statements)
        {
            await using var cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            // Each statement is sent as one command; the BatchSeparator that ToString adds is
            // never sent. PrepareSql lets a subclass change each statement first.
            cmd.CommandText = PrepareSql(statement.Sql);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        // Commits only after every statement has succeeded.
        if (tx != null) await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Returns the SQL unchanged unless a subclass overrides it.
    /// </summary>
    protected virtual string PrepareSql(string sql) => sql;

    protected static async Task EnsureOpenAsync(DbConnection connection, CancellationToken ct)
    {
        if (connection.State != System.Data.ConnectionState.Open) await connection.OpenAsync(ct);
    }

    /// <summary>
    /// Runs SQL without parameters and calls map once per row while the reader sits on that row, so
    /// map must read the values then. A query with no rows gives an empty list.
    /// </summary>
    protected static async Task<List<T>> QueryAsync<T>(DbConnection connection, string sql, Func<DbDataReader, T> map, CancellationToken ct)
    {
        await EnsureOpenAsync(connection, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var rows = new List<T>();
        while (await reader.ReadAsync(ct)) rows.Add(map(reader));
        return rows;
    }

    /// <summary>
    /// Turns DBNull into null; any other value goes through Convert.ToString, so a decimal 100
    /// becomes "100".
    /// </summary>
    protected static string? GetString(DbDataReader r, int i) => r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i));

    // Oracle returns NUMBER columns as decimal.
    protected static int? GetInt(DbDataReader r, int i) => r.IsDBNull(i) ? null : Convert.ToInt32(r.GetValue(i));

    /// <summary>
    /// The names are matched exactly and are case-sensitive, so "varchar2" falls to Other. DATE is
    /// matched before the prefix test, and the prefix test catches forms such as "TIMESTAMP(6) WITH
    /// TIME ZONE". LONG and anything else not listed become Other.
    /// </summary>
    protected static ColumnDataCategory Categorize(string type) => type switch
    {
        "VARCHAR2" or "NVARCHAR2" or "CHAR" or "CLOB" => ColumnDataCategory.String,
        "NUMBER" or "FLOAT" => ColumnDataCategory.Numeric,
        "DATE" => ColumnDataCategory.DateTime,
        _ when type.StartsWith("TIMESTAMP") => ColumnDataCategory.DateTime,
        "RAW" or "BLOB" => ColumnDataCategory.Binary,
        _ => ColumnDataCategory.Other,
    };

    /// <summary>
    /// The profile's rules whose column is in the plan's schema and maskable; each other rule
    /// adds a warning.
    /// </summary>
    protected static IEnumerable<(MaskingRule rule, ColumnInfo column, MaskFunction function)> ValidRules(MaskingPlan plan, List<string> warnings)
    {
        // The method is a lazy iterator: warnings are added only as the caller enumerates it, in
        // the order of the profile's rules, so the list is complete only after a full pass.
        foreach (var rule in plan.Profile.Rules)
        {
            // Schema, table and column are compared with ordinal ==, so case must match, and the
            // first column with that name is used.
            var column = plan.Schema.Tables.Where(t => t.Schema == rule.Schema && t.Name == rule.Table)
                .SelectMany(t => t.Columns).FirstOrDefault(c => c.Name == rule.Column);
            if (column == null) warnings.Add($"{rule.Key}: column not found; rule skipped.");
            else if (!column.IsMaskable) warnings.Add($"{rule.Key}: not maskable{(column.NotMaskableReason is { } why ? $" ({why})" : "")}; rule skipped.");
            else yield return (rule, column, rule.Function);
        }
    }

    /// <summary>
    /// Doubles each quote, so O'NEIL becomes 'O''NEIL'.
    /// </summary>
    protected static string SqlString(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// The caller builds cmd, including any row limit; this method reads every row it returns.
    /// </summary>
    protected static async Task<DataPreview> ReadPreviewAsync(DbCommand cmd, string? asUser, CancellationToken ct)
    {
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // Column names are taken from the reader before the first row is read, so they are set
        // even when the query returns no rows.
        var preview = new DataPreview { AsUser = asUser, Columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList() };
        while (await reader.ReadAsync(ct))
            preview.Rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());
        return preview;
    }
}
