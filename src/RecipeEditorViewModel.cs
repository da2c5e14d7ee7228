/*
 * View models for editing a technical sheet: a sheet editor holding a product code, produced
 * quantity, its own charges and a collection of line editors, each pairing a material code with a
 * quantity. Material and product data come only from the lookup delegates passed in, which are
 * queried on every read, so designations and prices follow whatever the delegates return. Each
 * edit raises Changed. For lines made by CreateLine, the sheet listens to each line's Changed,
 * refreshes its totals and raises its own Changed, so listeners can watch the sheet alone.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Smart.Production.Wpf;

/// <summary>Ligne « matière première + quantité » d'une fiche technique.</summary>
public sealed partial class RecipeLineEditorViewModel : ObservableObject
{
    public event Action? Changed;

    private readonly Func<string, RawMaterial?> _lookup;
    private string _materialCode;

    /// <summary>
    /// A null code becomes empty, so the lookups and the Trim in ToModel never receive null.
    /// </summary>
    public RecipeLineEditorViewModel(Func<string, RawMaterial?> lookup, string materialCode = "", decimal quantity = 1m)
    {
        _lookup = lookup;
        _materialCode = materialCode ?? string.Empty;
        Quantity = quantity;
    }

    public string MaterialCode
    {
        get => _materialCode;
        set
        {
            // SetProperty returns false for an unchanged value, so a no-op assignment fires
            // nothing; otherwise every property computed from the code is refreshed.
            if (!SetProperty(ref _materialCode, value ?? string.Empty))
                return;

            OnPropertyChanged(nameof(Designation));
            OnPropertyChanged(nameof(UnitPrice));
            OnPropertyChanged(nameof(IsKnownMaterial));
            OnPropertyChanged(nameof(LineCost));
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The generated setter notifies LineCost, and the OnQuantityChanged hook below raises Changed.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LineCost))]
    public partial decimal Quantity { get; set; }

    public string Designation => _lookup(MaterialCode)?.Designation ?? "(inconnue)";

    /// <summary>
    /// An unknown material is priced at 0, so its line adds nothing to LineCost or to the sheet's
    /// MaterialCost.
    /// </summary>
    public decimal UnitPrice => _lookup(MaterialCode)?.UnitPrice ?? 0m;

    public bool IsKnownMaterial => !string.IsNullOrWhiteSpace(MaterialCode) && _lookup(MaterialCode) is not null;

    /// <summary>Dépense calculée : prix unitaire × quantité.</summary>
    public decimal LineCost => UnitPrice * Quantity;

    public RecipeLine ToModel() => new() { MaterialCode = MaterialCode.Trim(), Quantity = Quantity };

    partial void OnQuantityChanged(decimal value) => Changed?.Invoke();
}

/// <summary>Édition d'une fiche technique : produit fini → matières premières.</summary>
public sealed partial class RecipeEditorViewModel : ObservableObject
{
    public event Action? Changed;

    private readonly Func<string, RawMaterial?> _materialLookup;
    private readonly Func<string, FinishedProduct?> _productLookup;
    private string _productCode = string.Empty;

    public RecipeEditorViewModel(
        Func<string, FinishedProduct?> productLookup,
        Func<string, RawMaterial?> materialLookup,
        Recipe? source = null)
    {
        _productLookup = productLookup;
        _materialLookup = materialLookup;

        // Hooked up before the source lines are added; during construction nothing can be
        // subscribed to Changed yet, so loading notifies no one outside.
        Lines.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(LineCount));
            OnPropertyChanged(nameof(MaterialCost));
            Changed?.Invoke();
        };

        // Default for a new sheet; it is overwritten from the source when one is given.
        ProducedQuantity = 1m;

        if (source is null)
        {
            IsNew = true;
            return;
        }

        // Assigned to the field, bypassing the ProductCode setter and its notifications while
        // loading.
        _productCode = source.ProductCode;
        ProducedQuantity = source.ProducedQuantity;
        AdditionalCharges = source.AdditionalCharges;
        foreach (var line in source.Lines)
            Lines.Add(CreateLine(line.MaterialCode, line.Quantity));
    }

    public bool IsNew { get; private set; }

    public ObservableCollection<RecipeLineEditorViewModel> Lines { get; } = [];

    public string ProductCode
    {
        get => _productCode;
        set
        {
            if (!SetProperty(ref _productCode, value ?? string.Empty))
                return;
            OnPropertyChanged(nameof(Designation));
            OnPropertyChanged(nameof(IsKnownProduct));
            OnPropertyChanged(nameof(DisplayLabel));
            Changed?.Invoke();
        }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalCost))]
    public partial decimal ProducedQuantity { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalCost))]
    public partial decimal AdditionalCharges { get; set; }

    public string Designation => _productLookup(ProductCode)?.Designation ?? "(produit inconnu)";

    public bool IsKnownProduct => !string.IsNullOrWhiteSpace(ProductCode) && _productLookup(ProductCode) is not null;

    public string DisplayLabel => string.IsNullOrWhiteSpace(ProductCode) ? "(nouvelle fiche)" : ProductCode;

    public int LineCount => Lines.Count;

    /// <summary>Coût des matières Σ (prix unitaire × quantité des lignes).</summary>
    public decimal MaterialCost => Lines.Sum(l => l.LineCost);

    /// <summary>Coût de la fiche = charges propres + coût des matières.</summary>
    public decimal TotalCost => AdditionalCharges + MaterialCost;

    /// <summary>
    /// Lines must be built here so that their Changed reaches OnLineChanged; a line taken out of
    /// Lines should go through DetachLine so it stops refreshing this sheet.
    /// </summary>
    public RecipeLineEditorViewModel CreateLine(string materialCode = "", decimal quantity = 1m)
    {
        var line = new RecipeLineEditorViewModel(_materialLookup, materialCode, quantity);
        line.Changed += OnLineChanged;
        return line;
    }

    public void DetachLine(RecipeLineEditorViewModel line) => line.Changed -= OnLineChanged;

    public void MarkPersisted() => IsNew = false;

    public void RaiseTotals()
    {
        OnPropertyChanged(nameof(MaterialCost));
        OnPropertyChanged(nameof(TotalCost));
        OnPropertyChanged(nameof(LineCount));
    }

    /// <summary>
    /// Trims the product code and rebuilds each line through its own ToModel, which trims the
    /// material code.
    /// </summary>
    public Recipe ToModel() => new()
    {
        ProductCode = ProductCode.Trim(),
        ProducedQuantity = ProducedQuantity,
        AdditionalCharges = AdditionalCharges,
        Lines = [.. Lines.Select(l => l.ToModel())],
    };

    private void OnLineChanged()
    {
        RaiseTotals();
        Changed?.Invoke();
    }

    partial void OnProducedQuantityChanged(decimal value) => Changed?.Invoke();

    partial void OnAdditionalChargesChanged(decimal value) => Changed?.Invoke();
}
