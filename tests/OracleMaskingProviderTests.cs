/*
 * Unit tests that check the Oracle provider's script text, redaction arguments, user expressions
 * and policy names without a database, and that check CreateConnection builds an OracleConnection.
 * Plan builds a fixed schema: HR.EMPLOYEES has EMAIL, PHONE and a non-maskable NOTES, and
 * HR.CUSTOMERS has CARD. The rules tested are checked against that schema.
 */
using Oracle.ManagedDataAccess.Client;
using StingrayDbMasking.Configuration;
using StingrayDbMasking.Models;

namespace StingrayDbMasking.Oracle.Tests;

public class OracleMaskingProviderTests
{
    private static readonly Providers.MaskingProviderBase Provider = new StingrayDbMaskingBuilder().AddOracle().Providers.Single();

    /// <summary>
    /// Columns are maskable unless built another way, as NOTES is below.
    /// </summary>
    private static ColumnInfo Column(string name, ColumnDataCategory category = ColumnDataCategory.String)
        => new() { Name = name, Category = category, IsMaskable = true };

    private static MaskingRule Rule(string table, string column, MaskFunctionType type = MaskFunctionType.Default)
        => new() { Schema = "HR", Table = table, Column = column, Function = new() { Type = type } };

    /// <summary>
    /// NOTES keeps the default IsMaskable of false, so its reason ends up in the warning.
    /// </summary>
    private static MaskingPlan Plan(params MaskingRule[] rules) => new()
    {
        Profile = new() { Rules = [.. rules] },
        Schema = new()
        {
            Tables =
            [
                new() { Schema = "HR", Name = "EMPLOYEES", Columns = [Column("EMAIL"), Column("PHONE"), new() { Name = "NOTES", NotMaskableReason = "LONG is not supported" }] },
                new() { Schema = "HR", Name = "CUSTOMERS", Columns = [Column("CARD")] },
            ],
        },
    };

    [Fact]
    public void CreateConnection_GivesOdpNetConnectionForTheString()
    {
        const string cs = "User Id=HR;Data Source=db/FREEPDB1";
        // The connection string must reach OracleConnection unchanged.
        var connection = Assert.IsType<OracleConnection>(Provider.CreateConnection(cs));
        Assert.Equal(cs, connection.ConnectionString);
    }

    [Fact]
    public void ApplyScript_OnePolicyPerTable_SkipsBadRulesWithWarnings()
    {
        // NOTES is not maskable and MISSING does not exist, so three of the five rules remain,
        // spread over two tables.
        var script = Provider.BuildApplyScript(Plan(
            Rule("EMPLOYEES", "EMAIL"), Rule("EMPLOYEES", "NOTES"), Rule("EMPLOYEES", "PHONE"),
            Rule("EMPLOYEES", "MISSING"), Rule("CUSTOMERS", "CARD")));

        // For each table, in the order its rules first appear: drop any existing policy, add the
        // policy with the first valid column, then add each further column with ALTER_POLICY and
        // ADD_COLUMN.
        Assert.Collection(script.Statements,
            s => Assert.Contains("DROP_POLICY(object_schema => 'HR', object_name => 'EMPLOYEES'", s.Sql),
            s => Assert.Contains("ADD_POLICY", s.Sql),
            s => Assert.Contains("DBMS_REDACT.ADD_COLUMN,\n    column_name   => 'PHONE'", s.Sql),
            s => Assert.Contains("DROP_POLICY(object_schema => 'HR', object_name => 'CUSTOMERS'", s.Sql),
            s => Assert.Contains("column_name   => 'CARD'", s.Sql));
        // The warnings follow the order of the rules: NOTES comes before MISSING.
        Assert.Equal(["HR.EMPLOYEES.NOTES: not maskable (LONG is not supported); rule skipped.", "HR.EMPLOYEES.MISSING: column not found; rule skipped."], script.Warnings);
        var text = script.ToString();
        Assert.StartsWith("-- Drop existing policy DBM_EMPLOYEES on HR.EMPLOYEES (if any)\nBEGIN\n", text);
        // Every statement ends with END; and then the "/" separator, so the text splits into five
        // pieces.
        Assert.Equal(5, text.Split("\nEND;\n/\n").Length - 1);
    }

    [Fact]
    public void RemoveScript_OneDropPerTable()
    {
        // Three rules over two tables give one drop for each table.
        var script = Provider.BuildRemoveScript(Plan(Rule("EMPLOYEES", "EMAIL"), Rule("EMPLOYEES", "PHONE"), Rule("CUSTOMERS", "CARD")));
        Assert.Equal(["Drop redaction policy DBM_EMPLOYEES on HR.EMPLOYEES", "Drop redaction policy DBM_CUSTOMERS on HR.CUSTOMERS"],
            script.Statements.Select(s => s.Description));
        Assert.All(script.Statements, s => Assert.Contains("DBMS_REDACT.DROP_POLICY", s.Sql));
    }

    [Fact]
    public void RedactArguments_FollowTheFunctionAndTheColumnCategory()
    {
        var text = Column("C");
        var number = Column("N", ColumnDataCategory.Numeric);
        string Args(MaskFunctionType type, ColumnInfo column)
            => OracleMaskingProvider.RedactArguments(new() { Type = type, Prefix = 2, Suffix = 1, Padding = "*'" }, column);

        Assert.Contains("regexp_pattern => DBMS_REDACT.RE_PATTERN_EMAIL_ADDRESS", Args(MaskFunctionType.Email, text));
        // The pattern keeps 2 leading characters and 1 trailing character around the padding "*'",
        // whose quote is doubled in SQL; "ABCDE" becomes "AB*'E". A shorter value matches the ^.*$
        // branch instead.
        Assert.Contains("regexp_pattern => '^(.{2}).+(.{1})$|^.*$',\n    regexp_replace_string => '\\1*''\\2'", Args(MaskFunctionType.Partial, text));
        // Custom replaces the whole value with the padding.
        Assert.Contains("regexp_pattern => '^.*$',\n    regexp_replace_string => '*'''", Args(MaskFunctionType.Custom, text));
        Assert.Equal("    function_type => DBMS_REDACT.RANDOM", Args(MaskFunctionType.Random, number));
        // An Email mask has no numeric form, so numbers get full redaction.
        Assert.Equal("    function_type => DBMS_REDACT.FULL", Args(MaskFunctionType.Email, number));
    }

    [Fact]
    public void Expression_IsTrueForTheMaskedUsersOfEachScope()
    {
        // One list is shared by every call, so the final assert sees the warnings from all of
        // them.
        var warnings = new List<string>();
        string Expression(MaskingScope scope, params string[] users) => OracleMaskingProvider.BuildExpression(
            new() { Profile = new() { Scope = scope, Users = [.. users.Select(u => new ProfileUser { UserName = u })] } }, warnings);

        Assert.Equal("SYS_CONTEXT('USERENV','SESSION_USER') NOT IN ('APP_ADMIN','O''NEIL')", Expression(MaskingScope.AllExcept, "APP_ADMIN", "O'NEIL"));
        // AllExcept with no users listed is always true, so everyone is masked.
        Assert.Equal("1=1", Expression(MaskingScope.AllExcept));
        Assert.Empty(warnings);
        Assert.Equal("SYS_CONTEXT('USERENV','SESSION_USER') IN ('ANALYST')", Expression(MaskingScope.OnlyListed, "ANALYST"));
        // OnlyListed with no users listed is never true; this is the only case that warns.
        Assert.Equal("1=0", Expression(MaskingScope.OnlyListed));
        Assert.Equal(["No users selected: the policy will not redact data for anybody."], warnings);
    }

    [Fact]
    public void PolicyName_IsShortOrCutWithItsHash()
    {
        // The table name is upper-cased behind the DBM_ prefix.
        Assert.Equal("DBM_EMPLOYEES", OracleMaskingProvider.PolicyName("employees"));
        var name = OracleMaskingProvider.PolicyName("A_VERY_LONG_TABLE_NAME_OVER_LIMIT");
        // The long name is cut to DBM_ plus 19 characters, then _ and six hex digits: 30
        // characters in total.
        Assert.Matches("^DBM_A_VERY_LONG_TABLE_N_[0-9A-F]{6}$", name);
        // The hash suffix keeps apart two long names that share a cut prefix.
        Assert.NotEqual(name, OracleMaskingProvider.PolicyName("A_VERY_LONG_TABLE_NAME_OVER_LIMIT2"));
    }
}
