using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Smart.Production.Wpf;

/// <summary>Emplacement du fichier d'état de la session de production (configurable).</summary>
public sealed class StateOptions
{
    public string FilePath { get; set; } = "production-state.json";
}

/// <summary>Sauvegarde de la session dans un fichier JSON (écriture atomique).</summary>
public sealed class JsonProductionStateStore : IProductionStateStore
{
    private string _filePath;

    public JsonProductionStateStore(string filePath)
    {
        _filePath = filePath;
    }

    /// <summary>Modifie l'emplacement du fichier d'état (réglage utilisateur).</summary>
    public void SetFilePath(string filePath) => _filePath = filePath;

    public ProductionRequest? Load()
    {
        try
        {
            if (!File.Exists(_filePath))
                return null;

            var json = File.ReadAllText(_filePath);
            // A blank file is treated like a missing one: no saved session.
            return string.IsNullOrWhiteSpace(json)
                ? null
                : JsonSerializer.Deserialize<ProductionRequest>(json, Options);
        }
        catch (Exception)
        {
            // Fichier corrompu ou incompatible : on repart d'une saisie vide.
            return null;
        }
    }

    public void Save(ProductionRequest request)
    {
        var directory = Path.GetDirectoryName(_filePath);
        // For a bare file name such as the default, GetDirectoryName gives an empty string, and
        // CreateDirectory would throw on it.
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // The JSON is written to a sibling .tmp file and then moved over the target, so an
        // interrupted write leaves the previous state file in place rather than a truncated one.
        var temp = _filePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(request, Options));
        File.Move(temp, _filePath, overwrite: true);
    }

    /// <summary>
    /// Case-insensitive names let hand-edited files with differently cased properties still load.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
