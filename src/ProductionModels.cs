namespace Smart.Production.Wpf;

/// <summary>
/// Commande représentée par ses quantités et ses paramètres.
/// Les prix (MargePourcent, TVAPourcent, FraisSupplementaires)
/// sont destinés uniquement au calcul du prix de cession
/// indicatif.
/// </summary>
public sealed class ProductionOrderLine
{
    public required string ProductCode { get; init; }

    public decimal Quantity { get; set; }
    public decimal AdditionalCharges { get; set; }

    // Pourcentages en %, ex : 30 = 30 %.
    public decimal MarginPercent { get; set; }
    /// <summary>
    /// Lines that never set VAT use 19 percent.
    /// </summary>
    public decimal VatPercent { get; set; } = 19m;
}

/// <summary>
/// Ajustement de consommation matière par code matière.
/// </summary>
public sealed class MaterialAdjustment
{
    public required string MaterialCode { get; init; }

    public decimal ExtraConsumption { get; set; }
    public decimal Waste { get; set; }
}

public sealed class ProductionRequest
{
    // FraisSupplementairesGlobal (% à répartir).
    public decimal GlobalAdditionalCharges { get; set; }
    /// <summary>
    /// Both lists start empty rather than null, so callers can add without checking.
    /// </summary>
    public List<ProductionOrderLine> Orders { get; init; } = [];
    public List<MaterialAdjustment> Adjustments { get; init; } = [];
}
