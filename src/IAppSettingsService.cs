namespace Smart.Production.Wpf;

/// <summary>Paramètres utilisateur locaux.</summary>
public interface IAppSettingsService
{
    /// <summary>Chemin du fichier de base de données actif.</summary>
    string? DatabasePath { get; }

    /// <summary>Dossier où exporter les documents.</summary>
    string? ExportFolder { get; }

    /// <summary>Autoriser la génération malgré le stock insuffisant.</summary>
    bool ContinueIfStockInsufficient { get; }

    /// <summary>
    /// Callers should check the returned flag before relying on the new value.
    /// </summary>
    Task<bool> SetDatabasePathAsync(string path, CancellationToken ct = default);
    Task<bool> SetExportFolderAsync(string folder, CancellationToken ct = default);
    Task<bool> SetContinueIfStockInsufficientAsync(bool value, CancellationToken ct = default);

    /// <summary>Liste des bases de production enregistrées.</summary>
    IReadOnlyList<DatabaseProfile> Databases { get; }

    /// <summary>Base de production actuellement sélectionnée.</summary>
    DatabaseProfile CurrentDatabase { get; }

    /// <summary>Ajoute une nouvelle base de production.</summary>
    Task<DatabaseProfile> AddDatabaseAsync(string name, string databasePath, string password, CancellationToken ct = default);

    /// <summary>Sélectionne une base existante, d'après son identifiant.</summary>
    Task SwitchDatabaseAsync(string databaseId, CancellationToken ct = default);
}
