/*
 * Keeps references to the same option objects, profile list and stores used by the rest of the
 * application, and mutates them in place so a change takes effect without restarting. Every write
 * reads the whole appsettings.json, replaces one node and rewrites the file indented, leaving the
 * other content in place. Export settings are written one key at a time into their section.
 * Database profiles are written as a whole Databases section holding the profile list and
 * ActiveId. Until that section has been written once, a path change updates Access:DatabasePath
 * instead.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;

namespace Smart.Production.Wpf;

/// <summary>
/// Gère les réglages de l'utilisateur dans appsettings.json et les applique immédiatement à l'exécution.
/// </summary>
public sealed class AppSettingsService : IAppSettingsService
{
    private readonly AccessOptions _access;
    private readonly ExportOptions _export;
    private readonly IRecipeRepository _recipes;
    private readonly IProductionStateStore _state;
    private readonly string _settingsFilePath;
    private readonly string _baseDirectory;

    /// <param name="settingsFilePath">Fichier physiquement modifié.</param>
    public AppSettingsService(
        AccessOptions access,
        ExportOptions export,
        string settingsFilePath,
        IRecipeRepository recipes,
        IProductionStateStore state,
        List<DatabaseProfile> databases,
        string activeDatabaseId,
        bool databasesPersisted)
    {
        _access = access;
        _export = export;
        _recipes = recipes;
        _state = state;
        _settingsFilePath = settingsFilePath;
        // Relative paths given later are resolved against the settings file's folder. The
        // application base directory is used if GetDirectoryName returns null.
        _baseDirectory = Path.GetDirectoryName(settingsFilePath) ?? AppContext.BaseDirectory;
        _databases = databases;
        _activeDatabaseId = activeDatabaseId;
        _databasesPersisted = databasesPersisted;
    }

    public string DatabasePath => _access.DatabasePath;

    public string ExportFolder => _export.OutputFolder;

    public bool ContinueIfStockInsufficient => _export.ContinueIfStockInsufficient;

    /// <summary>
    /// This is the list built at startup, so profiles added here are the ones serialized on the
    /// next write.
    /// </summary>
    private readonly List<DatabaseProfile> _databases;
    /// <summary>
    /// Must match the Id of one profile, otherwise CurrentDatabase throws.
    /// </summary>
    private string _activeDatabaseId;
    private bool _databasesPersisted;

    public IReadOnlyList<DatabaseProfile> Databases => _databases;

    /// <summary>
    /// First throws InvalidOperationException when no profile has the active id.
    /// </summary>
    public DatabaseProfile CurrentDatabase => _databases.First(d => d.Id == _activeDatabaseId);

    public async Task<bool> SetDatabasePathAsync(string path, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Le chemin de la base ne peut pas être vide.", nameof(path));

        string normalized = path.Trim();

        // The comparison ignores case. An unchanged path returns false and writes nothing. The
        // path is trimmed here but not made absolute.
        if (string.Equals(normalized, _access.DatabasePath, StringComparison.OrdinalIgnoreCase))
            return false;

        _access.DatabasePath = normalized;
        CurrentDatabase.DatabasePath = normalized;
        // Once profiles are stored, the whole profile list is rewritten; otherwise only
        // Access:DatabasePath is written, and the next startup rebuilds the default profile from
        // it.
        if (_databasesPersisted)
            await PersistDatabasesAsync(ct);
        else
            // Premier passage multi-bases : on conserve la valeur historique
            // (utilisée comme base par défaut si Databases est absent).
            await UpdateSectionAsync("Access", "DatabasePath", normalized, ct);
        return true;
    }

    public async Task<DatabaseProfile> AddDatabaseAsync(
        string name, string databasePath, string password, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Le nom de la base ne peut pas être vide.", nameof(name));
        if (string.IsNullOrWhiteSpace(databasePath))
            throw new ArgumentException("Le chemin de la base ne peut pas être vide.", nameof(databasePath));

        string normalized = databasePath.Trim();
        // A relative path such as "data\prod.accdb" becomes "<settings folder>\data\prod.accdb".
        // The recipe and state files are placed beside the database file, so profiles whose
        // databases share a folder share those files.
        string fullPath = Path.IsPathRooted(normalized) ? normalized : Path.Combine(_baseDirectory, normalized);
        string directory = Path.GetDirectoryName(fullPath) ?? _baseDirectory;
        DatabaseProfile profile = new()
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = name.Trim(),
            DatabasePath = fullPath,
            Password = password ?? string.Empty,
            RecipesPath = Path.Combine(directory, "recipes.json"),
            StatePath = Path.Combine(directory, "production-state.json")
        };
        // The new profile is stored but not activated; SwitchDatabaseAsync must be called to use
        // it.
        _databases.Add(profile);
        await PersistDatabasesAsync(ct);
        return profile;
    }

    public async Task SwitchDatabaseAsync(string databaseId, CancellationToken ct = default)
    {
        // An unknown id throws, and the already active id returns without writing anything.
        DatabaseProfile target = _databases.FirstOrDefault(d => d.Id == databaseId)
                                 ?? throw new InvalidOperationException("Base de données introuvable.");
        if (target.Id == _activeDatabaseId)
            return;

        string previousId = _activeDatabaseId;
        // The field is changed before saving because PersistDatabasesAsync writes the current
        // value as ActiveId.
        _activeDatabaseId = databaseId;
        try
        {
            await PersistDatabasesAsync(ct);
        }
        catch
        {
            // Enregistrement en échec : la base courante reste celle dont les chemins sont appliqués.
            _activeDatabaseId = previousId;
            throw;
        }
        // Le catalogue DAO relit l'accès à chaque import : il suit donc la base active.
        _access.DatabasePath = target.DatabasePath;
        _access.Password = target.Password;
        // The stores are repointed only after a successful save, so the file and the runtime paths
        // agree.
        _recipes.SetFilePath(target.RecipesPath);
        _state.SetFilePath(target.StatePath);
    }

    /// <summary>
    /// Replaces the entire Databases section with the serialized profile list and active id.
    /// Setting the persisted flag sends later path changes through the profile list instead of the
    /// Access section.
    /// </summary>
    private async Task PersistDatabasesAsync(CancellationToken ct)
    {
        JsonObject root;
        if (File.Exists(_settingsFilePath))
        {
            string existing = await File.ReadAllTextAsync(_settingsFilePath, ct);
            root = JsonNode.Parse(existing) as JsonObject
                   ?? throw new InvalidDataException("appsettings.json est illisible.");
        }
        else
        {
            // A missing settings file starts from an empty JSON object.
            root = [];
        }

        root["Databases"] = new JsonObject
        {
            ["Profiles"] = JsonSerializer.SerializeToNode(_databases),
            ["ActiveId"] = _activeDatabaseId
        };

        string json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(_settingsFilePath, json, ct);
        _databasesPersisted = true;
    }

    public async Task<bool> SetExportFolderAsync(string folder, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(folder))
            throw new ArgumentException("Le dossier d'export ne peut pas être vide.", nameof(folder));

        string normalized = folder.Trim();
        // The file keeps the value as typed, possibly relative, while memory holds the rooted
        // form. The comparison therefore uses the rooted form, since OutputFolder was rooted at
        // startup.
        string rooted = Path.IsPathRooted(normalized)
            ? normalized
            : Path.Combine(_baseDirectory, normalized);

        if (string.Equals(rooted, _export.OutputFolder, StringComparison.OrdinalIgnoreCase))
            return false;

        // The file is written before memory is updated, so a failed write leaves the runtime value
        // unchanged.
        await UpdateSectionAsync("Export", "OutputFolder", normalized, ct);
        _export.OutputFolder = rooted;
        return true;
    }

    public async Task<bool> SetContinueIfStockInsufficientAsync(bool value, CancellationToken ct = default)
    {
        if (value == _export.ContinueIfStockInsufficient)
            return false;

        await UpdateSectionAsync("Export", "ContinueIfStockInsufficient", value, ct);
        _export.ContinueIfStockInsufficient = value;
        return true;
    }

    /// <summary>Lit le JSON, modifie une propriété de section, puis le réécrit indenté.</summary>
    private async Task UpdateSectionAsync(string section, string key, JsonNode? value, CancellationToken ct)
    {
        JsonObject root;
        if (File.Exists(_settingsFilePath))
        {
            string existing = await File.ReadAllTextAsync(_settingsFilePath, ct);
            root = JsonNode.Parse(existing) as JsonObject
                   ?? throw new InvalidDataException("appsettings.json est illisible.");
        }
        else
        {
            root = [];
        }

        // A section that is missing or is not a JSON object is replaced by a new empty object.
        if (root[section] is not JsonObject sectionObj)
        {
            sectionObj = [];
            root[section] = sectionObj;
        }

        // The string and bool arguments reach here through JsonNode's implicit conversions, so the
        // stored value keeps its JSON type.
        sectionObj[key] = value;

        string json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(_settingsFilePath, json, ct);
    }
}
