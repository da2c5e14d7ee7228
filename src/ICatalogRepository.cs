namespace Smart.Production.Wpf;

/// <summary>
/// Accès en lecture au catalogue.
/// </summary>
public interface ICatalogRepository
{
    /// <summary>
    /// Both reads return read-only lists, so the catalogue cannot be changed through them.
    /// </summary>
    Task<IReadOnlyList<RawMaterial>> GetRawMaterialsAsync(CancellationToken ct = default);

    Task<IReadOnlyList<FinishedProduct>> GetFinishedProductsAsync(CancellationToken ct = default);

    /// <summary>Vérifie la connexion à la base.</summary>
    Task TestConnectionAsync(CancellationToken ct = default);
}
