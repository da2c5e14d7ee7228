using System.Globalization;
using System.IO;
using System.Text;

namespace Smart.Production.Wpf;

/// <summary>
/// Génère trois fichiers : le détail par matière pour ForScom,
/// la production globale par produit, puis le devis via les PU quote.
/// </summary>
public sealed class CsvProductionExportService : IProductionExportService
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    private readonly ExportOptions _options;

    /// <param name="options">Dossier, séparateur et nom de fichier des exports.</param>
    public CsvProductionExportService(ExportOptions options)
    {
        _options = options;
    }

    public async Task<IReadOnlyList<string>> ExportAsync(
        ProductionResult result,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(_options.OutputFolder);
        // Local time to the second, in 14 digits. Two exports in the same second get the same
        // names and overwrite each other.
        string stamp = DateTime.Now.ToString("yyyyMMddHHmmss", Invariant);

        IEnumerable<string[]> consumption = result.Materials
            .Where(m => m.ProductKey > 0 && m.TotalQuantity > 0m) // une consommation nulle n'est pas un mouvement
            .Select(m => new[] { m.MaterialCode, m.ProductKey.ToString(Invariant), Number(m.TotalQuantity), Number(m.UnitPrice) });
        IEnumerable<string[]> production = result.Products
            .Where(p => p.ProductKey > 0 && p.Quantity > 0m) // ne jamais créer de valeur 0 côté Access
            .Select(p => new[] { p.ProductCode, p.ProductKey.ToString(Invariant), Number(p.Quantity), Number(p.UnitCost) });
        // Unlike production, quote rows are kept even without a product key.
        IEnumerable<string[]> quotation = result.Products
            .Where(p => p.Quantity > 0m)
            .Select(p => new[] { p.ProductCode, p.ProductKey.ToString(Invariant), Number(p.Quantity), Number(p.QuoteUnitPriceHt) });

        List<string> files = [];
        // Files are written one after another in this order. A failure part-way leaves the earlier
        // files on disk.
        files.Add(await WriteAsync(stamp + "-Consommation", "Cons", consumption, ct));
        files.Add(await WriteAsync(stamp + "-Production", "Prod", production, ct));
        files.Add(await WriteAsync(stamp + "-Devis", "Devis", quotation, ct));
        return files;
    }

    private async Task<string> WriteAsync(
        string suffix,
        string context,
        IEnumerable<string[]> rows,
        CancellationToken ct)
    {
        // The suffix already carries the stamp, giving {prefix}-{stamp}-Consommation.csv.
        string path = Path.Combine(_options.OutputFolder, _options.FileNamePrefix + "-" + suffix + ".csv");
        StringBuilder csv = new();
        csv.AppendLine(string.Join(_options.Separator, ["Code", "ProdKey", "Qte", "PU", "Context"]));
        foreach (string[] row in rows)
        {
            // The context value is added as the last column without escaping.
            csv.AppendLine(string.Join(_options.Separator, row.Select(Escape).Append(context)));
        }

        // A byte order mark is written first so spreadsheet tools read the file as UTF-8.
        await File.WriteAllTextAsync(path, csv.ToString(), new UTF8Encoding(true), ct);
        return path;
    }

    private static string Number(decimal value)
    {
        // Rounds to at most four decimals and drops trailing zeros, with a dot whatever the user's
        // culture: 2.50000 → "2.5", 1.23456 → "1.2346".
        return value.ToString("0.####", Invariant);
    }

    private string Escape(string value)
    {
        // A field is quoted only if it contains the separator, a quote or a newline. Inner quotes
        // are doubled: a"b → "a""b".
        if (!value.Contains(_options.Separator) && !value.Contains('"') && !value.Contains('\n'))
            return value;

        string quoted = value.Replace("\"", "\"\"");
        return "\"" + quoted + "\"";
    }
}
