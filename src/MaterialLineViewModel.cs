/*
 * Wraps one raw material for display: the user edits extra consumption and waste, each edit raises
 * Changed so a listener can recompute, and the computed consumption result assigned to Result
 * refreshes all the derived columns at once.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Smart.Production.Wpf;

public sealed partial class MaterialLineViewModel : ObservableObject
{
    public MaterialLineViewModel(RawMaterial material)
    {
        Material = material;
    }

    public RawMaterial Material { get; }

    public string Code => Material.Code;
    public string Designation => Material.Designation;
    public decimal UnitPrice => Material.UnitPrice;
    public decimal Stock => Material.Stock;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecipeRequirement), nameof(TotalQuantity), nameof(RemainingStock),
        nameof(TotalCost), nameof(IsStockInsufficient))]
    private MaterialConsumptionResult _result;

    public decimal RecipeRequirement => Result?.RecipeRequirement ?? 0m;
    public decimal TotalQuantity => Result?.TotalQuantity ?? 0m;
    /// <summary>
    /// Before any result is set, remaining stock falls back to the material's current stock rather
    /// than to zero.
    /// </summary>
    public decimal RemainingStock => Result?.RemainingStock ?? Stock;
    public decimal TotalCost => Result?.TotalCost ?? 0m;
    public bool IsStockInsufficient => Result?.IsStockInsufficient ?? false;

    public event Action Changed;

    [ObservableProperty] private decimal _extraConsumption;
    [ObservableProperty] private decimal _waste;

    partial void OnExtraConsumptionChanged(decimal value) => Changed?.Invoke();
    partial void OnWasteChanged(decimal value) => Changed?.Invoke();

    public MaterialAdjustment ToAdjustment()
    {
        return new MaterialAdjustment
        {
            MaterialCode = Code,
            ExtraConsumption = ExtraConsumption,
            Waste = Waste
        };
    }

    /// <summary>
    /// Changed fires once per value that actually changes, so a line already at zero raises nothing
    /// and a line with both values set raises it twice.
    /// </summary>
    public void Reset()
    {
        ExtraConsumption = 0m;
        Waste = 0m;
    }
}
