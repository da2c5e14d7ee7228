namespace Smart.Production.Wpf;

/// <summary>Sauvegarde locale de l'état de l'écran.</summary>
public interface IProductionStateStore
{
    /// <summary>
    /// A null result leaves the caller with nothing to restore.
    /// </summary>
    ProductionRequest? Load();
    void Save(ProductionRequest request);

    /// <summary>Bascule le fichier de sauvegarde sur celui de la base de production sélectionnée.</summary>
    void SetFilePath(string filePath);
}
