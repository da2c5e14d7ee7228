namespace Smart.Production.Wpf;

/// <summary>Ouvre les vues secondaires (recettes, paramètres).</summary>
public interface INavigationService
{
    /// <summary>
    /// Ouvre l'éditeur de recettes.
    /// </summary>
    bool ShowRecipeManager(IReadOnlyList<FinishedProduct> products, IReadOnlyList<RawMaterial> materials);

    /// <summary>Ouvre les paramètres. Retourne la nouvelle configuration, ou <c>null</c> si annulé.</summary>
    SettingsResult? ShowSettings(string? databasePath, string? exportFolder);

    /// <summary>Ouvre l'ajout d'une base de production. Retourne la nouvelle base, ou <c>null</c> si annulé.</summary>
    AddDatabaseResult? ShowAddDatabase();
}
