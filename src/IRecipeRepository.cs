namespace Smart.Production.Wpf;

/// <summary>Stockage des recettes.</summary>
public interface IRecipeRepository
{
    Task<IReadOnlyList<Recipe>> GetAllAsync(CancellationToken ct = default);
    /// <summary>
    /// Takes several recipes in one call. GetAllAsync reads them back as a whole.
    /// </summary>
    Task SaveAsync(IEnumerable<Recipe> recipes, CancellationToken ct = default);

    /// <summary>Bascule le fichier de recettes sur celui de la base de production sélectionnée.</summary>
    void SetFilePath(string filePath);
}
