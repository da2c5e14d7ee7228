/*
 * Loads and saves recipes as one JSON document with a top-level Recipes array, keeping the
 * converted list in memory after the first read. Reads go through private DTO classes that are
 * filtered and normalized into Recipe objects. Saves map recipes back into the same DTO shape and
 * overwrite the file. The cache is dropped whenever the file path changes or a save completes, so
 * the next GetAllAsync rereads from disk.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Smart.Production.Wpf;

public sealed class JsonRecipeRepository : IRecipeRepository
{
    /// <summary>
    /// Property names match case-insensitively on read; output is indented, omits null values and
    /// leaves non-ASCII characters such as accents unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private string _filePath;
    private IReadOnlyList<Recipe>? _cache;

    public JsonRecipeRepository(string filePath)
    {
        _filePath = filePath;
    }

    public void SetFilePath(string filePath)
    {
        _filePath = filePath;
        _cache = null;
    }

    public async Task<IReadOnlyList<Recipe>> GetAllAsync(CancellationToken ct = default)
    {
        if (_cache is not null)
        {
            return _cache;
        }

        // A missing or blank file counts as no recipes rather than an error, and that empty result
        // is cached like any other.
        if (!File.Exists(_filePath))
        {
            _cache = Array.Empty<Recipe>();
            return _cache;
        }

        var json = await File.ReadAllTextAsync(_filePath, ct);
        if (string.IsNullOrWhiteSpace(json))
        {
            _cache = Array.Empty<Recipe>();
            return _cache;
        }

        RecipeDocument? document;
        try
        {
            // A literal null document becomes an empty one, while malformed JSON is rethrown as
            // InvalidDataException naming the file.
            document = JsonSerializer.Deserialize<RecipeDocument>(json, Options) ?? new RecipeDocument();
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"Fichier des fiches techniques illisible : {_filePath}. {ex.Message}", ex);
        }

        // Recipes without a product code and lines without a material code are dropped. A produced
        // quantity of zero or less becomes 1, so 0 or -5 loads as 1.
        _cache = (document.Recipes ?? new List<RecipeDto>())
            .Where(r => !string.IsNullOrWhiteSpace(r.ProductCode))
            .Select(r => new Recipe
            {
                ProductCode = r.ProductCode,
                ProducedQuantity = r.ProducedQuantity <= 0m ? 1m : r.ProducedQuantity,
                AdditionalCharges = r.AdditionalCharges,
                Lines = (r.Lines ?? new List<RecipeLineDto>())
                    .Where(l => !string.IsNullOrWhiteSpace(l.MaterialCode))
                    .Select(l => new RecipeLine
                    {
                        MaterialCode = l.MaterialCode,
                        Quantity = l.Quantity
                    })
                    .ToList()
            })
            .ToList();

        return _cache;
    }

    public async Task SaveAsync(IEnumerable<Recipe> recipes, CancellationToken ct = default)
    {
        var document = new RecipeDocument
        {
            Recipes = recipes.Select(r => new RecipeDto
            {
                ProductCode = r.ProductCode,
                ProducedQuantity = r.ProducedQuantity,
                AdditionalCharges = r.AdditionalCharges,
                Lines = r.Lines.Select(l => new RecipeLineDto
                {
                    MaterialCode = l.MaterialCode,
                    Quantity = l.Quantity
                }).ToList()
            }).ToList()
        };

        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            // Missing parent folders are created before writing.
            Directory.CreateDirectory(directory);
        }

        // File.Create truncates any existing file, so the recipes passed in replace everything
        // stored before.
        await using var stream = File.Create(_filePath);
        await JsonSerializer.SerializeAsync(stream, document, Options, ct);
        _cache = null;
    }

    private sealed class RecipeDocument
    {
        public List<RecipeDto> Recipes { get; set; } = new();
    }

    private sealed class RecipeDto
    {
        public string ProductCode { get; set; } = string.Empty;
        /// <summary>
        /// A recipe whose JSON omits ProducedQuantity keeps this default of 1.
        /// </summary>
        public decimal ProducedQuantity { get; set; } = 1m;
        public decimal AdditionalCharges { get; set; }
        public List<RecipeLineDto> Lines { get; set; } = new();
    }

    private sealed class RecipeLineDto
    {
        public string MaterialCode { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
    }
}
