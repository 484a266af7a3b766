/*
 * Maps the masking model onto Oracle Data Redaction: it reads tables, columns and any existing
 * redaction from the data dictionary, lists database users with whether they are exempt, and turns
 * a masking plan into PL/SQL blocks that drop and recreate one DBMS_REDACT policy per table.
 * BuildApplyScript joins the pieces: BuildExpression gives the shared condition that picks the
 * session users who see redacted data, PolicyName fixes each table's policy name, and
 * RedactArguments with Clause give each column's function arguments. Removal drops the same policy
 * names, so apply and remove rely on PolicyName giving identical output for a table.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using Oracle.ManagedDataAccess.Client;
using StingrayDbMasking.Models;
using StingrayDbMasking.Providers;

namespace StingrayDbMasking.Oracle;

/// <summary>
/// Masks data with Oracle Data Redaction (DBMS_REDACT).
///
/// A profile becomes one redaction policy per table. The policy expression references
/// SYS_CONTEXT('USERENV','SESSION_USER').
/// </summary>
public sealed class OracleMaskingProvider : MaskingProviderBase
{
    public const string PolicyPrefix = "DBM_";

    public override DatabaseProviderType Type => DatabaseProviderType.Oracle;
    public override string DisplayName => "Oracle";
    public override string MaskingTechnology => "Oracle Data Redaction (DBMS_REDACT)";

    public override string Requirements =>
        "Oracle 12c+ Enterprise Edition with Advanced Security (Data Redaction), or Oracle 23ai / Autonomous Database. " +
        "The connection needs EXECUTE on DBMS_REDACT and SELECT on REDACTION_POLICIES/REDACTION_COLUMNS. " +
        "Users with EXEMPT REDACTION POLICY (and SYS) always see real data.";

    public override bool SupportsTransactionalScripts => false; // DDL auto-commits
    public override bool SupportsImpersonatedPreview => false;

    public override DbConnection CreateConnection(string connectionString) => new OracleConnection(connectionString);

    public override async Task<DatabaseSchema> GetSchemaAsync(DbConnection connection, CancellationToken ct = default)
    {
        await EnsureOpenAsync(connection, ct);

        // Existing redaction policies, including ones not created by this tool.
        var existing = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // If the dictionary view cannot be read, the schema is still returned, just with no
        // ExistingMask values.
        try
        {
            // Keys are OWNER.TABLE.COLUMN compared case-insensitively, matching the key built per
            // column below; a null function type is stored as "REDACTED" so the column still shows
            // as masked.
            var rows = await QueryAsync(connection,
                "SELECT OBJECT_OWNER, OBJECT_NAME, COLUMN_NAME, FUNCTION_TYPE FROM REDACTION_COLUMNS",
                r => ($"{GetString(r, 0)}.{GetString(r, 1)}.{GetString(r, 2)}", GetString(r, 3) ?? "REDACTED"), ct);
            foreach (var (key, function) in rows) existing[key] = function;
        }
        catch (OracleException) { /* no access to the dictionary */ }

        // Only owners that are not Oracle-maintained and only visible columns are kept, and
        // nested, secondary and recycle-bin ('BIN$') tables are left out; rows come sorted by
        // owner, table and column position.
        var columns = await QueryAsync(connection, """
            SELECT c.OWNER, c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE, c.DATA_LENGTH, c.NULLABLE, c.COLUMN_ID, c.VIRTUAL_COLUMN
            FROM ALL_TAB_COLS c
            JOIN ALL_TABLES t ON t.OWNER = c.OWNER AND t.TABLE_NAME = c.TABLE_NAME
            WHERE c.OWNER IN (SELECT USERNAME FROM ALL_USERS WHERE ORACLE_MAINTAINED = 'N')
              AND c.HIDDEN_COLUMN = 'NO'
              AND t.NESTED = 'NO' AND t.SECONDARY = 'N'
              AND t.TABLE_NAME NOT LIKE 'BIN$%'
            ORDER BY c.OWNER, c.TABLE_NAME, c.COLUMN_ID
            """,
            r =>
            {
                var owner = GetString(r, 0)!;
                var table = GetString(r, 1)!;
                var name = GetString(r, 2)!;
                var type = GetString(r, 3)!;
                var virtualColumn = GetString(r, 7) == "YES";
                // "LONG" is matched as a substring so LONG RAW is caught too, and the SDO_ prefix
                // covers the spatial object types.
                var unsupported = type.Contains("LONG") || type == "BFILE" || type == "XMLTYPE" || type.StartsWith("SDO_");

                // When a column is both virtual and of an unsupported type, the reason given is
                // "virtual column".
                return (owner, table, column: new ColumnInfo
                {
                    Name = name,
                    DataType = type,
                    Category = Categorize(type),
                    MaxLength = GetInt(r, 4),
                    IsNullable = GetString(r, 5) == "Y",
                    Ordinal = GetInt(r, 6) ?? 0,
                    IsMaskable = !virtualColumn && !unsupported,
                    NotMaskableReason = virtualColumn ? "virtual column" : unsupported ? $"{type} is not supported by Data Redaction" : null,
                    ExistingMask = existing.GetValueOrDefault($"{owner}.{table}.{name}"),
                });
            }, ct);

        // GroupBy keeps groups in first-seen order, so tables stay in the query's sort order;
        // DatabaseName falls back to Database when DataSource is null.
        return new DatabaseSchema
        {
            Provider = Type,
            DatabaseName = connection.DataSource ?? connection.Database,
            ServerVersion = (connection as OracleConnection)?.ServerVersion,
            Tables = columns.GroupBy(x => (x.owner, x.table)).Select(g => new TableInfo
            {
                Schema = g.Key.owner,
                Name = g.Key.table,
                Columns = g.Select(x => x.column).ToList(),
            }).ToList(),
        };
    }

    public override async Task<IReadOnlyList<DatabaseUser>> GetUsersAsync(DbConnection connection, CancellationToken ct = default)
    {
        // SYS is seeded so it is marked exempt even when the privilege query below fails.
        var exempt = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "SYS" };
        try
        {
            // If DBA_SYS_PRIVS cannot be read, SYS is the only user reported as always seeing real
            // data.
            exempt.UnionWith(await QueryAsync(connection,
                "SELECT GRANTEE FROM DBA_SYS_PRIVS WHERE PRIVILEGE = 'EXEMPT REDACTION POLICY'",
                r => GetString(r, 0)!, ct));
        }
        catch (OracleException) { /* requires SELECT_CATALOG_ROLE */ }

        // The CASE compares each name with USER so the connected account is flagged through
        // IsConnectionUser.
        return await QueryAsync(connection,
            "SELECT USERNAME, CASE WHEN USERNAME = USER THEN 1 ELSE 0 END FROM ALL_USERS WHERE ORACLE_MAINTAINED = 'N' ORDER BY USERNAME",
            r =>
            {
                var name = GetString(r, 0)!;
                var isExempt = exempt.Contains(name);
                return new DatabaseUser
                {
                    Name = name,
                    Type = "USER",
                    AlwaysSeesRealData = isExempt,
                    IsConnectionUser = GetInt(r, 1) == 1,
                    Notes = isExempt ? "EXEMPT REDACTION POLICY" : null,
                };
            }, ct);
    }

    public override MaskingScript BuildApplyScript(MaskingPlan plan)
    {
        // Each statement is a standalone PL/SQL block, separated by "/" rather than run as one
        // transaction.
        var script = new MaskingScript { Provider = Type, BatchSeparator = "/" };
        // The expression is built once and set on every table's policy through ADD_POLICY; any
        // warning it raises lands in the script.
        var expression = BuildExpression(plan, script.Warnings);

        foreach (var tableRules in ValidRules(plan, script.Warnings).GroupBy(r => (r.rule.Schema, r.rule.Table)))
        {
            var (schema, table) = tableRules.Key;
            var policy = PolicyName(table);

            // One policy per table; re-running the profile rebuilds it from scratch.
            script.Statements.Add(new ScriptStatement(DropPolicyBlock(schema, table, policy), $"Drop existing policy {policy} on {schema}.{table} (if any)"));

            // The first valid column of a table creates the policy with ADD_POLICY, carrying the
            // expression and description; every further column is attached with ALTER_POLICY
            // ADD_COLUMN, so the ADD_POLICY block must come first for each table.
            var first = true;
            foreach (var (rule, column, fn) in tableRules)
            {
                // The argument lines come indented and without a trailing comma, so they close the
                // call's argument list directly.
                var fnArgs = RedactArguments(fn, column);
                var sql = first
                    ? $"""
                       BEGIN
                         DBMS_REDACT.ADD_POLICY(
                           object_schema => {SqlString(schema)},
                           object_name   => {SqlString(table)},
                           policy_name   => {SqlString(policy)},
                           column_name   => {SqlString(rule.Column)},
                           expression    => {SqlString(expression)},
                           policy_description => 'Managed by StingrayDbMasking profile: {Escape(plan.Profile.Name)}',
                       {fnArgs});
                       END;
                       """
                    : $"""
                       BEGIN
                         DBMS_REDACT.ALTER_POLICY(
                           object_schema => {SqlString(schema)},
                           object_name   => {SqlString(table)},
                           policy_name   => {SqlString(policy)},
                           action        => DBMS_REDACT.ADD_COLUMN,
                           column_name   => {SqlString(rule.Column)},
                       {fnArgs});
                       END;
                       """;

                script.Statements.Add(new ScriptStatement(sql, $"Redact {rule.Key} with {fn}"));
                first = false;
            }
        }

        return script;
    }

    public override MaskingScript BuildRemoveScript(MaskingPlan plan)
    {
        var script = new MaskingScript { Provider = Type, BatchSeparator = "/" };
        // Removal covers each distinct schema and table named in the profile's rules, valid or
        // not; a table with no policy is tolerated by DropPolicyBlock.
        foreach (var (schema, table) in plan.Profile.Rules.Select(r => (r.Schema, r.Table)).Distinct())
        {
            var policy = PolicyName(table);
            script.Statements.Add(new ScriptStatement(DropPolicyBlock(schema, table, policy),
                $"Drop redaction policy {policy} on {schema}.{table}"));
        }
        return script;
    }

    public override async Task<DataPreview> PreviewDataAsync(DbConnection connection, MaskingPlan plan, TableInfo table, string asUser, int maxRows, CancellationToken ct = default)
    {
        await EnsureOpenAsync(connection, ct);

        await using var cmd = connection.CreateCommand();
        // The row limit is clamped to 1..1000, so a maxRows of 0 fetches 1 row and 5000 fetches
        // 1000.
        cmd.CommandText = $"SELECT * FROM {Q(table.Schema)}.{Q(table.Name)} FETCH FIRST {Math.Clamp(maxRows, 1, 1000)} ROWS ONLY";

        return await ReadPreviewAsync(cmd, null, ct);
    }

    /// <summary>
    /// Turns CRLF and lone CR into LF so every statement reaches Oracle with uniform line ends.
    /// </summary>
    protected override string PrepareSql(string sql) => sql.Replace("\r\n", "\n").Replace('\r', '\n');

    /// <summary>
    /// Builds the policy expression; it is true for the sessions whose data is redacted.
    /// </summary>
    internal static string BuildExpression(MaskingPlan plan, List<string> warnings)
    {
        // Each name is wrapped in single quotes with embedded quotes doubled, e.g. SCOTT and
        // O'NEIL give 'SCOTT','O''NEIL'.
        string List(IEnumerable<string> users) => string.Join(",", users.Select(u => "'" + Escape(u) + "'"));

        // For AllExcept the listed users are the ones spared; with none listed, 1=1 redacts for
        // every session.
        if (plan.Profile.Scope == MaskingScope.AllExcept)
        {
            var exempt = plan.Profile.Users.Select(u => u.UserName).ToList();
            return exempt.Count == 0
                ? "1=1"
                : $"SYS_CONTEXT('USERENV','SESSION_USER') NOT IN ({List(exempt)})";
        }

        // For any other scope the listed users are the ones redacted; an empty list gives 1=0,
        // which matches no session, plus a warning.
        var users = plan.Profile.Users.Select(u => u.UserName).ToList();
        if (users.Count == 0) warnings.Add("No users selected: the policy will not redact data for anybody.");
        return users.Count == 0 ? "1=0" : $"SYS_CONTEXT('USERENV','SESSION_USER') IN ({List(users)})";
    }

    /// <summary>Builds the DBMS_REDACT function arguments for one column.</summary>
    internal static string RedactArguments(MaskFunction fn, ColumnInfo column)
    {
        // Email, Partial and Custom apply only to string columns; on other categories they fall
        // through to FULL, as does any unlisted type, while Random applies to every category.
        switch (fn.Type)
        {
            case MaskFunctionType.Email when column.Category == ColumnDataCategory.String:
                // Uses the package's built-in email pattern with the replacement that masks the
                // name part before the at sign.
                return Clause("DBMS_REDACT.RE_PATTERN_EMAIL_ADDRESS", "DBMS_REDACT.RE_REDACT_EMAIL_NAME", matchParameterN: false);

            case MaskFunctionType.Partial when column.Category == ColumnDataCategory.String:
                // With Prefix 2, Suffix 3 and Padding "***", the pattern is ^(.{2}).+(.{3})$|^.*$
                // and "ABCDEFGH" becomes "AB***FGH"; a value of Prefix+Suffix characters or fewer
                // matches only the second alternative.
                return Clause($"'^(.{{{fn.Prefix}}}).+(.{{{fn.Suffix}}})$|^.*$'", "'\\1" + Escape(fn.Padding) + "\\2'", matchParameterN: true);

            case MaskFunctionType.Custom when column.Category == ColumnDataCategory.String:
                // The whole value, of any length, is replaced by the escaped Padding text.
                return Clause("'^.*$'", "'" + Escape(fn.Padding) + "'", matchParameterN: true);

            case MaskFunctionType.Random:
                return "    function_type => DBMS_REDACT.RANDOM";

            default:
                return "    function_type => DBMS_REDACT.FULL";
        }
    }

    /// <summary>
    /// Emits a REGEXP function that scans from the start of the value and replaces all occurrences;
    /// match parameter 'n' lets the dot match newlines, so multi-line values are caught by the
    /// catch-all patterns too.
    /// </summary>
    internal static string Clause(string pattern, string replace, bool matchParameterN = false)
        => $"    function_type => DBMS_REDACT.REGEXP,\n" +
           $"    regexp_pattern => {pattern},\n" +
           $"    regexp_replace_string => {replace},\n" +
           $"    regexp_position => DBMS_REDACT.RE_BEGINNING,\n" +
           $"    regexp_occurrence => DBMS_REDACT.RE_ALL" +
           (matchParameterN ? ",\n    regexp_match_parameter => 'n'" : "");

    /// <summary>
    /// Tolerates only those two error codes and re-raises any other, so the block can run before
    /// every apply and during removal whether or not the policy exists.
    /// </summary>
    private static string DropPolicyBlock(string owner, string table, string policy) => $"""
        BEGIN
          DBMS_REDACT.DROP_POLICY(object_schema => {SqlString(owner)}, object_name => {SqlString(table)}, policy_name => {SqlString(policy)});
        EXCEPTION
          WHEN OTHERS THEN
            IF SQLCODE NOT IN (-28069, -28068) THEN RAISE; END IF; -- policy does not exist
        END;
        """;

    internal static string PolicyName(string table)
    {
        // Example: table "customers" gives "DBM_CUSTOMERS", 13 characters, which is kept as is.
        var name = PolicyPrefix + table.ToUpperInvariant();
        if (name.Length <= 30) return name;
        // Longer names keep their first 23 characters, then "_" and the first 6 hex digits of a
        // SHA-256 of the table name in its original casing, giving exactly 30 characters; long
        // names sharing the same first 23 characters get different suffixes unless the hashes
        // collide.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(table))).AsSpan(0, 6).ToString();
        return name[..23] + "_" + hash;
    }

    /// <summary>
    /// Doubles single quotes for use inside an Oracle string literal.
    /// </summary>
    private static string Escape(string value) => value.Replace("'", "''");

    /// <summary>Quotes an Oracle identifier.</summary>
    public static string Q(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
}
