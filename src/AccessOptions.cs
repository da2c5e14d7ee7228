/*
 * Holds Access database connection settings: file path, password, and the two query names, which
 * have defaults.
 */
namespace Smart.Production.Wpf;

public sealed class AccessOptions
{
    public string DatabasePath { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string RawMaterialQuery { get; set; } = "qr_ForExcel_Production_MatierePremiere";
    public string FinishedProductQuery { get; set; } = "qr_ForExcel_Production_ProduitsFinis";
}
