/*
 * One statement of a script, with the description printed above it.
 */
namespace StingrayDbMasking.Models;

public sealed record ScriptStatement(string Sql, string Description);
