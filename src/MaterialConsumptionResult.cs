/*
 * Read-only result line for one material in a production calculation; total cost and the shortage
 * flag are computed from the stored values.
 */
namespace Smart.Production.Wpf;

public sealed class MaterialConsumptionResult
{
    public required string MaterialCode { get; init; }
    public int ProductKey { get; init; }
    public string Designation { get; init; } = string.Empty;
    public decimal UnitPrice { get; init; }
    public decimal RecipeRequirement { get; init; }
    public decimal ExtraConsumption { get; init; }
    public decimal Waste { get; init; }
    public decimal TotalQuantity { get; init; }
    public decimal Stock { get; init; }
    public decimal RemainingStock { get; init; }
    public decimal TotalCost => TotalQuantity * UnitPrice;
    /// <summary>
    /// A remaining stock of exactly zero counts as sufficient; only a negative value, such as -2,
    /// flags the material.
    /// </summary>
    public bool IsStockInsufficient => RemainingStock < 0m;
}
