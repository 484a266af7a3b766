/*
 * The kinds of mask a rule can ask for.
 */
namespace StingrayDbMasking.Models;

public enum MaskFunctionType { Default, Email, Partial, Random, Custom }
