/*
 * Carries the database path and export folder chosen in the settings dialog.
 */
namespace Smart.Production.Wpf;

public sealed record SettingsResult(string DatabasePath, string ExportFolder);
