using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace StingrayDbMasking.Oracle.StandIn;

/// <summary>
/// Part of the Oracle stand-in: rewrites the two Oracle forms that SQLite lacks, the bare USER
/// and FETCH FIRST n ROWS ONLY, and turns the scripts' DBMS_REDACT blocks into changes of
/// REDACTION_COLUMNS.
/// </summary>
public sealed class OracleStandInCommand(string user) : SqliteCommand
{
    [AllowNull]
    public override string CommandText
    {
        get => base.CommandText;
        set
        {
            Parameters.Clear();
            base.CommandText = value?.Contains("DBMS_REDACT.") == true ? Redact(value) : Rewrite(value ?? "");
        }
    }

    private string Rewrite(string sql)
    {
        Parameters.AddWithValue("$user", user);
        var fetch = Regex.Match(sql, @"FETCH FIRST (\d+) ROWS ONLY");
        if (fetch.Success) Parameters.AddWithValue("$rows", int.Parse(fetch.Groups[1].Value));
        return Regex.Replace(Regex.Replace(sql, @"\bUSER\b", "$$user"), @"FETCH FIRST \d+ ROWS ONLY", "LIMIT $$rows");
    }

    /// <summary>
    /// ADD_POLICY, and ALTER_POLICY with ADD_COLUMN, add the column with its function type;
    /// DROP_POLICY deletes the table's columns, and a missing policy is no error.
    /// </summary>
    private string Redact(string block)
    {
        // Named arguments: a quoted literal, or a DBMS_REDACT constant.
        var args = Regex.Matches(block, @"(\w+)\s*=>\s*('(?:[^']|'')*'|[\w.]+)").ToDictionary(
            m => m.Groups[1].Value,
            m => m.Groups[2].Value.StartsWith('\'') ? m.Groups[2].Value[1..^1].Replace("''", "'") : m.Groups[2].Value);
        Parameters.AddWithValue("$owner", args["object_schema"]);
        Parameters.AddWithValue("$table", args["object_name"]);
        if (block.Contains("DBMS_REDACT.DROP_POLICY"))
            return "DELETE FROM REDACTION_COLUMNS WHERE OBJECT_OWNER = $owner AND OBJECT_NAME = $table";
        Parameters.AddWithValue("$column", args["column_name"]);
        Parameters.AddWithValue("$function", args["function_type"].Replace("DBMS_REDACT.", "") + " REDACTION");
        return "INSERT INTO REDACTION_COLUMNS (OBJECT_OWNER, OBJECT_NAME, COLUMN_NAME, FUNCTION_TYPE) VALUES ($owner, $table, $column, $function)";
    }
}
