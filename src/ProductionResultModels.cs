namespace Smart.Production.Wpf;

public sealed class ProducedProductResult
{
    public required string ProductCode { get; init; }

    public int ProductKey { get; init; }

    public string Designation { get; init; } = string.Empty;

    public decimal Quantity { get; init; }

    /// <summary>CoutFormule.</summary>
    public decimal RecipeCost { get; init; }

    /// <summary>CoutIndividuel produit vendable final.</summary>
    public decimal IndividualCost { get; init; }

    /// <summary>TauxParticipation en %.</summary>
    public decimal ParticipationRate { get; init; }

    /// <summary>FraisSupplementairesIndividuel en €.</summary>
    public decimal DistributedGlobalCharges { get; init; }

    /// <summary>CoutFinal.</summary>
    public decimal FinalCost { get; init; }

    /// <summary>CoutUnitaireReel total.</summary>
    public decimal RawUnitCost { get; init; }

    /// <summary>Coût réel + frais répartis (coût de revient).</summary>
    public decimal UnitCost { get; init; }

    public decimal QuoteUnitPriceHt { get; init; }
    public decimal QuoteUnitPriceTtc { get; init; }
    public decimal MarginPercent { get; init; }
    public decimal VatPercent { get; init; }

    /// <summary>
    /// Coût de revient total de la ligne, quantité
    /// incluse.
    /// </summary>
    public decimal LineCost => UnitCost * Quantity;

    /// <summary>
    /// Totals are derived from unit price times quantity, e.g. 8.00 HT × 5 gives 40.00.
    /// </summary>
    public decimal QuoteTotalHt => QuoteUnitPriceHt * Quantity;
    public decimal QuoteTotalTtc => QuoteUnitPriceTtc * Quantity;
}
