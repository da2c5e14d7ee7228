/*
 * Mutable settings record for one database profile: identifier, name, database path, password and
 * two further paths, each defaulting to empty.
 */
namespace Smart.Production.Wpf;

public sealed class DatabaseProfile
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DatabasePath { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string RecipesPath { get; set; } = string.Empty;
    public string StatePath { get; set; } = string.Empty;
}
