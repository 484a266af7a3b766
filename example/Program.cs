/*
 * Runs one masking job from start to finish with the Oracle provider on a SQLite-backed
 * OracleStandInConnection: it describes the provider, reads the schema and users, builds a plan,
 * applies it, previews the table, and removes the plan again. The schema that is read first is
 * printed and is also put into the plan, so the rules are checked against the columns the database
 * actually holds. Scripts are only text until ExecuteScriptAsync runs them on the same connection.
 * The existing masks are read again after each script runs.
 */
using StingrayDbMasking.Configuration;
using StingrayDbMasking.Models;
using StingrayDbMasking.Oracle;
using StingrayDbMasking.Oracle.StandIn;

// The host application's part: register the provider, take it from the builder, and run each job
// on the Oracle stand-in, opened as HR with the sample.
var provider = new StingrayDbMaskingBuilder().AddOracle().Providers.Single();
// Single throws unless the builder holds exactly one provider.
Console.WriteLine($"{provider.DisplayName}: {provider.MaskingTechnology}\n{provider.Requirements}");
Console.WriteLine($"Transactional scripts: {provider.SupportsTransactionalScripts}; impersonated preview: {provider.SupportsImpersonatedPreview}");
// Only the type of the connection built from the string is shown; this connection is not used for
// any of the jobs below.
Console.WriteLine($"CreateConnection gives {provider.CreateConnection("User Id=HR;Data Source=localhost/FREEPDB1").GetType().FullName}");

// OracleStandInConnection loads sample.sql each time it is opened, so every run starts from the
// same data.
await using var db = new OracleStandInConnection("HR");
var schema = await provider.GetSchemaAsync(db);
Console.WriteLine("\n== Schema");
foreach (var t in schema.Tables)
foreach (var c in t.Columns)
    Console.WriteLine($"{t.Schema}.{t.Name}.{c.Name}: {c.DataType}, {c.Category}, " +
        (c.IsMaskable ? "maskable" : $"not maskable: {c.NotMaskableReason}") + (c.ExistingMask is { } mask ? $", masked by {mask}" : ""));

Console.WriteLine("\n== Users");
foreach (var u in await provider.GetUsersAsync(db))
    Console.WriteLine($"{u.Name}: {(u.AlwaysSeesRealData ? $"sees real data ({u.Notes})" : "masked")}{(u.IsConnectionUser ? ", connection user" : "")}");

MaskingRule Rule(string column, MaskFunction function) => new() { Schema = "HR", Table = "EMPLOYEES", Column = column, Function = function };
// With AllExcept, everyone except APP_ADMIN is masked. NOTES is a LONG column, which is not
// maskable, so its rule is skipped and shows up as a warning below.
var plan = new MaskingPlan
{
    Schema = schema,
    Profile = new MaskingProfile
    {
        Name = "HR demo",
        Scope = MaskingScope.AllExcept,
        Users = [new() { UserName = "APP_ADMIN" }],
        Rules =
        [
            Rule("EMAIL", new() { Type = MaskFunctionType.Email }),
            Rule("PHONE", new() { Type = MaskFunctionType.Partial, Prefix = 3, Suffix = 2, Padding = "***" }),
            Rule("SALARY", new() { Type = MaskFunctionType.Random }),
            Rule("NOTES", new() { Type = MaskFunctionType.Default }),
        ],
    },
};

// Reads the schema again, so masks written by the last script now appear as ExistingMask.
async Task PrintMasks(string when)
{
    Console.WriteLine($"\n== Existing masks {when}");
    foreach (var t in (await provider.GetSchemaAsync(db)).Tables)
    foreach (var c in t.Columns.Where(c => c.ExistingMask != null))
        Console.WriteLine($"{t.Schema}.{t.Name}.{c.Name}: {c.ExistingMask}");
}

var apply = provider.BuildApplyScript(plan);
Console.Write("\n== Apply script\n" + apply);
foreach (var w in apply.Warnings) Console.WriteLine("Warning: " + w);
// Nothing reaches the database until this call; BuildApplyScript only builds the text.
await provider.ExecuteScriptAsync(db, apply);
await PrintMasks("after the apply script");

// Previews as user HR and asks for at most five rows.
var preview = await provider.PreviewDataAsync(db, plan, schema.Tables.Single(t => t.Name == "EMPLOYEES"), "HR", 5);
Console.WriteLine("\n== Preview of HR.EMPLOYEES (the stand-in does not redact)\n" + string.Join(" | ", preview.Columns));
// string.Join prints null values as empty text.
foreach (var row in preview.Rows) Console.WriteLine(string.Join(" | ", row));

// Built from the same plan, so it drops only the policies on tables that the plan's rules named;
// the sample's other masks remain.
var remove = provider.BuildRemoveScript(plan);
Console.Write("\n== Remove script\n" + remove);
await provider.ExecuteScriptAsync(db, remove);
await PrintMasks("after the remove script");
