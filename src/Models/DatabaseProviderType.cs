/*
 * Database kinds for providers, schemas and scripts; Oracle is the only one.
 */
namespace StingrayDbMasking.Models;

public enum DatabaseProviderType { Oracle }
