/*
 * Read-only outcome of a production calculation, holding global cost and quote totals, per-product
 * and per-material lines, and validation messages. The list properties default to empty arrays
 * rather than null.
 */
namespace Smart.Production.Wpf;

/// <summary>
/// Résultat d'un calcul de production.
/// </summary>
public sealed class ProductionResult
{
    public decimal GlobalCharges { get; init; }
    public decimal GlobalCost { get; init; }

    /// <summary>CoutGlobalArrondi.</summary>
    public decimal RoundedGlobalCost { get; init; }
    public decimal QuoteTotalHt { get; init; }
    public decimal QuoteTotalTtc { get; init; }

    public IReadOnlyList<ProducedProductResult> Products { get; init; }
        = Array.Empty<ProducedProductResult>();

    public IReadOnlyList<MaterialConsumptionResult> Materials { get; init; }
        = Array.Empty<MaterialConsumptionResult>();

    public IReadOnlyList<ValidationMessage> Messages { get; init; }
        = Array.Empty<ValidationMessage>();

    public int InsufficientStockCount { get; init; }

    /// <summary>
    /// True when at least one message has Error severity; messages of other severities alone leave
    /// it false.
    /// </summary>
    public bool HasErrors => Messages.Any(
        m => m.Severity == ValidationSeverity.Error);
}
