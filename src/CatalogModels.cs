namespace Smart.Production.Wpf;

/// <summary>Matière première utilisée dans les recettes.</summary>
public sealed class RawMaterial
{
    /// <summary>Référence de la matière saisie manuellement, utilisée comme clé de consommation.</summary>
    public required string Code { get; init; }

    /// <summary>Référence de la matière dans Access.</summary>
    public string? Reference { get; init; }

    public string Designation { get; init; } = string.Empty;

    /// <summary>Prix unitaire HT, renseigné automatiquement depuis Access lorsque la référence est connue.</summary>
    public decimal UnitPrice { get; init; }

    public decimal Stock { get; init; }

    /// <summary>ID_PROD de l'export Access, renseigné automatiquement depuis la référence.</summary>
    public int ProductKey { get; init; }
}

/// <summary>
/// Finished product obtained from a recipe.
/// </summary>
public sealed class FinishedProduct
{
    /// <summary>Référence du produit fini saisi manuellement.</summary>
    public required string Code { get; init; }

    /// <summary>Référence du produit dans Access.</summary>
    public string? Reference { get; init; }

    public string Designation { get; init; } = string.Empty;

    /// <summary>Prix unitaire HT pour un devis, renseigné automatiquement depuis Access lorsque la référence est connue.</summary>
    public decimal UnitPrice { get; init; }

    public decimal Stock { get; init; }

    /// <summary>ID_PROD de l'export Access, renseigné automatiquement depuis la référence.</summary>
    public int ProductKey { get; init; }
}

public sealed class RecipeLine
{
    /// <summary>
    /// Matches the Code of a raw material.
    /// </summary>
    public required string MaterialCode { get; init; }

    public decimal Quantity { get; init; }
}

public sealed class Recipe
{
    public required string ProductCode { get; init; }

    /// <summary>Quantité obtenue par cette recette.</summary>
    public decimal ProducedQuantity { get; init; } = 1m;

    /// <summary>
    /// Defaults to an empty list rather than null.
    /// </summary>
    public IReadOnlyList<RecipeLine> Lines { get; init; } = [];

    /// <summary>Charges de fabrication converties en prix unitaire dans ce logiciel.</summary>
    public decimal AdditionalCharges { get; init; }
}
