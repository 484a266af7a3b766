/*
 * Broad kinds of column type that Categorize maps Oracle type names onto.
 */
namespace StingrayDbMasking.Models;

public enum ColumnDataCategory { String, Numeric, DateTime, Binary, Other }
