namespace Smart.Production.Wpf;

/// <summary>Réglages des fichiers CSV destinés à ForScom.</summary>
public sealed class ExportOptions
{
    /// <summary>Autorise un ordre même si la matière première est en stock insuffisant.</summary>
    public bool ContinueIfStockInsufficient { get; set; }

    /// <summary>
    /// A relative folder is resolved against the process working directory.
    /// </summary>
    public string OutputFolder { get; set; } = "Exports";

    /// <summary>
    /// Also decides which fields Escape quotes. A multi-character separator is matched as a whole
    /// substring.
    /// </summary>
    public string Separator { get; set; } = ",";

    /// <summary>Préfixe utilisé pour nommer les CSV : {préfixe}-{horodatage}-Consommation.csv, {préfixe}-{horodatage}-Production.csv, {préfixe}-{horodatage}-Devis.csv.</summary>
    public string FileNamePrefix { get; set; } = "Production-ForScom";
}
