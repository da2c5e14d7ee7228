/*
 * Immutable record pairing a message text with its severity level.
 */
namespace Smart.Production.Wpf;

public sealed record ValidationMessage(
    ValidationSeverity Severity,
    string Text);
