/*
 * Wraps one finished product and its recipe: quantity, charges, margin and VAT edits each raise
 * Changed, ToOrderLine packs those inputs for calculation, and the ProducedProductResult assigned
 * to Result refreshes every cost and price column.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Smart.Production.Wpf;

public sealed partial class ProductLineViewModel : ObservableObject
{
    private Recipe _recipe;

    public ProductLineViewModel(FinishedProduct product, Recipe recipe)
    {
        Product = product;
        _recipe = recipe;
        // VAT starts at 19 percent; this assignment goes through the generated setter, but Changed
        // has no subscriber yet inside the constructor.
        VatPercent = 19m;
    }

    public FinishedProduct Product { get; }

    public Recipe Recipe
    {
        get => _recipe;
        set
        {
            // Only a different instance triggers notifications, so a recipe edited in place and
            // assigned again as the same object refreshes nothing.
            if (ReferenceEquals(_recipe, value)) return;
            _recipe = value;
            OnPropertyChanged(nameof(Recipe));
            OnPropertyChanged(nameof(HasRecipe));
            OnPropertyChanged(nameof(ProducedQuantity));
            OnPropertyChanged(nameof(RecipeLineCount));
        }
    }

    public string Code => Product.Code;
    public string Designation => Product.Designation;
    public bool HasRecipe => Recipe != null;
    /// <summary>
    /// Without a recipe the produced quantity defaults to 1 rather than 0.
    /// </summary>
    public decimal ProducedQuantity => Recipe?.ProducedQuantity ?? 1m;
    public int RecipeLineCount => Recipe?.Lines.Count ?? 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecipeCost), nameof(UnitCost), nameof(FinalCost),
        nameof(ParticipationPercent), nameof(QuoteUnitPriceHt), nameof(QuoteUnitPriceTtc))]
    private ProducedProductResult _result;

    public decimal RecipeCost => Result?.RecipeCost ?? 0m;
    public decimal UnitCost => Result?.UnitCost ?? 0m;
    public decimal FinalCost => Result?.FinalCost ?? 0m;
    /// <summary>
    /// The result holds a fraction, so a rate of 0.25 displays as 25.
    /// </summary>
    public decimal ParticipationPercent => (Result?.ParticipationRate ?? 0m) * 100m;
    public decimal QuoteUnitPriceHt => Result?.QuoteUnitPriceHt ?? 0m;
    public decimal QuoteUnitPriceTtc => Result?.QuoteUnitPriceTtc ?? 0m;

    public event Action Changed;

    [ObservableProperty] private decimal _quantity;
    [ObservableProperty] private decimal _additionalCharges;
    [ObservableProperty] private decimal _marginPercent;
    [ObservableProperty] private decimal _vatPercent;

    partial void OnQuantityChanged(decimal value) => Changed?.Invoke();
    partial void OnAdditionalChargesChanged(decimal value) => Changed?.Invoke();
    partial void OnMarginPercentChanged(decimal value) => Changed?.Invoke();
    partial void OnVatPercentChanged(decimal value) => Changed?.Invoke();

    public ProductionOrderLine ToOrderLine()
    {
        return new ProductionOrderLine
        {
            ProductCode = Code,
            Quantity = Quantity,
            AdditionalCharges = AdditionalCharges,
            MarginPercent = MarginPercent,
            VatPercent = VatPercent
        };
    }

    /// <summary>
    /// Margin and VAT are left untouched, so pricing settings survive a reset while quantity and
    /// charges return to zero.
    /// </summary>
    public void Reset()
    {
        Quantity = 0m;
        AdditionalCharges = 0m;
    }
}
