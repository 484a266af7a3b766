/*
 * Tests that run schema reading, user listing, script execution and preview against
 * OracleStandInConnection loaded from sample.sql as HR. Each test opens its own in-memory
 * database, so a script run in one test leaves no trace in another. Masks reads the schema again
 * on each call and lists every ExistingMask as "TABLE.COLUMN MASK".
 */
using StingrayDbMasking.Configuration;
using StingrayDbMasking.Models;
using StingrayDbMasking.Oracle.StandIn;

namespace StingrayDbMasking.Oracle.Tests;

/// <summary>The jobs that talk to the database, on the Oracle stand-in opened as HR with the sample.</summary>
public class StandInJobTests
{
    private static readonly Providers.MaskingProviderBase Provider = new StingrayDbMaskingBuilder().AddOracle().Providers.Single();

    private static async Task<string[]> Masks(OracleStandInConnection db)
        => (await Provider.GetSchemaAsync(db)).Tables
            .SelectMany(t => t.Columns.Where(c => c.ExistingMask != null).Select(c => $"{t.Name}.{c.Name} {c.ExistingMask}")).ToArray();

    [Fact]
    public async Task Schema_LeavesOutFilteredTablesAndColumns_AndTellsWhyNotMaskable()
    {
        await using var db = new OracleStandInConnection("HR");
        var schema = await Provider.GetSchemaAsync(db);

        // Tables come back in name order, so index 1 below is EMPLOYEES.
        Assert.Equal(["HR.CUSTOMERS", "HR.EMPLOYEES"], schema.Tables.Select(t => $"{t.Schema}.{t.Name}"));
        var employees = schema.Tables[1].Columns.ToDictionary(c => c.Name);
        // The system-named column in the sample is left out of the schema.
        Assert.DoesNotContain("SYS_NC00009$", employees.Keys);
        Assert.Equal(ColumnDataCategory.DateTime, employees["HIRE_DATE"].Category);
        Assert.Equal("LONG is not supported by Data Redaction", employees["NOTES"].NotMaskableReason);
        Assert.Equal("virtual column", employees["ANNUAL_SALARY"].NotMaskableReason);
        // The sample starts with one mask already in place.
        Assert.Equal(["CUSTOMERS.CARD_NUMBER PARTIAL REDACTION"], await Masks(db));
    }

    [Fact]
    public async Task Users_MarkTheExemptAndTheConnectionUser_AndLeaveOutMaintainedOnes()
    {
        await using var db = new OracleStandInConnection("HR");
        var users = await Provider.GetUsersAsync(db);

        // Users come back sorted by name.
        Assert.Equal(["ANALYST", "APP_ADMIN", "HR"], users.Select(u => u.Name));
        Assert.Equal(["APP_ADMIN"], users.Where(u => u.AlwaysSeesRealData).Select(u => u.Name));
        Assert.Equal(["HR"], users.Where(u => u.IsConnectionUser).Select(u => u.Name));
    }

    [Fact]
    public async Task Profile_AppliedThenRemoved_ItsMasksAppearThenGo()
    {
        await using var db = new OracleStandInConnection("HR");
        MaskingRule Rule(string column, MaskFunctionType type) => new() { Schema = "HR", Table = "EMPLOYEES", Column = column, Function = new() { Type = type } };
        // The default Scope, AllExcept, with no users listed.
        var plan = new MaskingPlan
        {
            Schema = await Provider.GetSchemaAsync(db),
            Profile = new() { Rules = [Rule("EMAIL", MaskFunctionType.Email), Rule("SALARY", MaskFunctionType.Random)] },
        };

        await Provider.ExecuteScriptAsync(db, Provider.BuildApplyScript(plan));
        // The stored function type is the DBMS_REDACT constant followed by " REDACTION", so Email
        // yields REGEXP and Random yields RANDOM.
        Assert.Equal(["CUSTOMERS.CARD_NUMBER PARTIAL REDACTION", "EMPLOYEES.EMAIL REGEXP REDACTION", "EMPLOYEES.SALARY RANDOM REDACTION"], await Masks(db));

        // Removal drops only the EMPLOYEES policy, so the sample's CUSTOMERS mask stays.
        await Provider.ExecuteScriptAsync(db, Provider.BuildRemoveScript(plan));
        Assert.Equal(["CUSTOMERS.CARD_NUMBER PARTIAL REDACTION"], await Masks(db));
    }

    [Fact]
    public async Task Preview_ClampsTheRowCount()
    {
        await using var db = new OracleStandInConnection("HR");
        // maxRows is 0 here, and the preview still returns one row.
        var preview = await Provider.PreviewDataAsync(db, new MaskingPlan(), new TableInfo { Schema = "HR", Name = "EMPLOYEES" }, "HR", 0);

        Assert.Equal("EMPLOYEE_ID", preview.Columns[0]);
        // SQLite returns integers as long, hence 100L.
        Assert.Equal(100L, Assert.Single(preview.Rows)[0]);
    }
}
