/*
 * Immutable record carrying a database's name, path and password together.
 */
namespace Smart.Production.Wpf;

public sealed record AddDatabaseResult(string Name, string DatabasePath, string Password);
