namespace Smart.Production.Wpf;

/// <summary>Génération des documents de la production calculée.</summary>
public interface IProductionExportService
{
    /// <summary>Crée les fichiers ; retourne leurs chemins.</summary>
    Task<IReadOnlyList<string>> ExportAsync(ProductionResult result, CancellationToken ct = default);
}
