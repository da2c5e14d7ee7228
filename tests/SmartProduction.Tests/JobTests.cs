/*
 * Exercises each job of the production program end to end, building the same classes App wires
 * together and checking their results on disk or in memory. The calculation test feeds a request,
 * catalogue and recipes through ProductionCalculator and checks every derived cost. The export,
 * recipe, state and settings tests write under a fresh temporary folder from NewFolder and read
 * the files back, the settings ones through the same configuration reader as App. The access,
 * editor and batch-line tests drive the services and view models directly, with FakeDialogs
 * answering password prompts from a queue.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;

namespace Smart.Production.Tests;

/// <summary>Un test par travail du programme, à travers les classes telles que App les assemble.</summary>
public class JobTests
{
    internal static string NewFolder()
    {
        // A random GUID in the name gives each test its own folder, so tests that run in parallel
        // never share or overwrite files.
        string folder = Path.Combine(Path.GetTempPath(), "smartprod-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// The designation is set to the code so that expected messages and rows can be matched on the
    /// code alone.
    /// </summary>
    internal static RawMaterial Material(string code, decimal price, decimal stock, int key = 10) =>
        new() { Code = code, Designation = code, UnitPrice = price, Stock = stock, ProductKey = key };

    internal static FinishedProduct Product(string code, int key = 1) => new() { Code = code, Designation = code, ProductKey = key };

    /// <summary>
    /// Each tuple becomes one recipe line in the given order, which later tests rely on when
    /// comparing lines by position.
    /// </summary>
    internal static Recipe Recipe(string code, decimal produced, decimal charges, params (string Material, decimal Quantity)[] lines) => new()
    {
        ProductCode = code,
        ProducedQuantity = produced,
        AdditionalCharges = charges,
        Lines = lines.Select(l => new RecipeLine { MaterialCode = l.Material, Quantity = l.Quantity }).ToList()
    };

    [Fact]
    public void Calculation_shares_charges_rounds_up_and_consumes_stock()
    {
        // The global charges of 10 plus the priced adjustment on M2 (1 + 0.5 at price 5, so 7.5)
        // give the 17.5 checked below.
        var request = new ProductionRequest { GlobalAdditionalCharges = 10m };
        request.Orders.Add(new ProductionOrderLine { ProductCode = "P1", Quantity = 4m, AdditionalCharges = 6m, MarginPercent = 30m, VatPercent = 19m });
        request.Orders.Add(new ProductionOrderLine { ProductCode = "P2", Quantity = 8m, AdditionalCharges = 2m, MarginPercent = 10m, VatPercent = 19m });
        request.Adjustments.Add(new MaterialAdjustment { MaterialCode = "M2", ExtraConsumption = 1m, Waste = 0.5m });

        // The expected figures follow this trace: P1 orders 4 of a recipe for 2, so a factor of 2;
        // its recipe cost is 3×2 + 1×5 + 1 = 12, and its individual cost is 12×2 + 6 = 30. P2
        // costs 4×2 + 2 = 10, so the shares are 30/40 and 10/40. P1 then gets 17.5×0.75 = 13.125,
        // and its unit cost is 43.125/4 = 10.78125, rounded up to 10.79.
        var result = new ProductionCalculator().Calculate(request,
            [Product("P1", 1), Product("P2", 2)],
            [Material("M1", 2m, 100m, 11), Material("M2", 5m, 10m, 12)],
            [Recipe("P1", 2m, 1m, ("M1", 3m), ("M2", 1m)), Recipe("P2", 4m, 0m, ("M1", 2m))]);

        Assert.Empty(result.Messages);
        var m1 = result.Materials.Single(m => m.MaterialCode == "M1");
        var m2 = result.Materials.Single(m => m.MaterialCode == "M2");
        // M1 uses 3×2 for P1 and 2×2 for P2, 10 in all. M2 adds the extra 1 and the waste 0.5 to
        // its recipe need of 2.
        Assert.Equal((10m, 90m), (m1.TotalQuantity, m1.RemainingStock));
        Assert.Equal((2m, 3.5m, 6.5m), (m2.RecipeRequirement, m2.TotalQuantity, m2.RemainingStock));

        var p1 = result.Products.Single(p => p.ProductCode == "P1");
        var p2 = result.Products.Single(p => p.ProductCode == "P2");
        Assert.Equal((12m, 30m, 0.75m, 13.125m), (p1.RecipeCost, p1.IndividualCost, p1.ParticipationRate, p1.DistributedGlobalCharges));
        // The price before tax is 10.79×1.30 = 14.027, rounded up to 14.03. The price with 19%
        // tax, 14.03×1.19 = 16.6957, is left unrounded.
        Assert.Equal((10.79m, 14.03m, 16.6957m), (p1.UnitCost, p1.QuoteUnitPriceHt, p1.QuoteUnitPriceTtc));
        Assert.Equal((0.25m, 14.375m, 1.80m, 1.98m), (p2.ParticipationRate, p2.FinalCost, p2.UnitCost, p2.QuoteUnitPriceHt));

        // The rounded global cost sums the rounded unit costs times the quantities: 10.79×4 +
        // 1.80×8 = 57.56, against the exact 40 + 17.5 = 57.5.
        Assert.Equal((17.5m, 57.5m, 57.56m), (result.GlobalCharges, result.GlobalCost, result.RoundedGlobalCost));
        // 14.03×4 + 1.98×8 = 71.96 before tax. With tax, 16.6957×4 + 1.98×1.19×8 = 85.6324.
        Assert.Equal((71.96m, 85.6324m), (result.QuoteTotalHt, result.QuoteTotalTtc));
    }

    [Fact]
    public async Task Export_writes_the_three_ForScom_files()
    {
        string folder = NewFolder();
        // The rows cover the filter cases. "P,1" checks quoting of a comma. Key 0 is kept only in
        // the quote file. A zero quantity is left out of all three files.
        var result = new ProductionResult
        {
            Products =
            [
                new() { ProductCode = "P,1", ProductKey = 1, Quantity = 2m, UnitCost = 3.5m, QuoteUnitPriceHt = 4m },
                new() { ProductCode = "P2", ProductKey = 0, Quantity = 1m, UnitCost = 1m, QuoteUnitPriceHt = 1.25m },
                new() { ProductCode = "P3", ProductKey = 3, Quantity = 0m },
            ],
            Materials =
            [
                new() { MaterialCode = "M1", ProductKey = 11, TotalQuantity = 2.5m, UnitPrice = 1.25m },
                new() { MaterialCode = "M2", ProductKey = 0, TotalQuantity = 1m, UnitPrice = 1m },
                new() { MaterialCode = "M3", ProductKey = 13, TotalQuantity = 0m, UnitPrice = 1m },
            ]
        };

        var files = await new CsvProductionExportService(new ExportOptions { OutputFolder = folder }).ExportAsync(result);

        Assert.Equal(3, files.Count);
        Assert.All(files, f => Assert.Equal(folder, Path.GetDirectoryName(f)));
        const string header = "Code,ProdKey,Qte,PU,Context";
        // M2 (key 0) and M3 (quantity 0) are missing from the consumption file, and decimals are
        // written with a dot.
        Assert.Equal([header, "M1,11,2.5,1.25,Cons"], File.ReadAllLines(files.Single(f => f.EndsWith("-Consommation.csv"))));
        Assert.Equal([header, "\"P,1\",1,2,3.5,Prod"], File.ReadAllLines(files.Single(f => f.EndsWith("-Production.csv"))));
        // The quote file keeps P2 even though its ProdKey is 0, unlike the production file.
        Assert.Equal([header, "\"P,1\",1,2,4,Devis", "P2,0,1,1.25,Devis"], File.ReadAllLines(files.Single(f => f.EndsWith("-Devis.csv"))));
    }

    [Fact]
    public async Task Recipes_file_gives_back_what_was_saved()
    {
        string path = Path.Combine(NewFolder(), "recipes.json");
        // A second repository instance reads the data back, so the result comes from the file and
        // not from a cache in the instance that saved it.
        await new JsonRecipeRepository(path).SaveAsync([Recipe("P1", 2.5m, 3m, ("M1", 1.5m), ("M2", 4m)), Recipe("P2", 1m, 0m, ("M1", 2m))]);

        var recipes = await new JsonRecipeRepository(path).GetAllAsync();

        Assert.Equal(["P1", "P2"], recipes.Select(r => r.ProductCode));
        Assert.Equal((2.5m, 3m), (recipes[0].ProducedQuantity, recipes[0].AdditionalCharges));
        Assert.Equal([("M1", 1.5m), ("M2", 4m)], recipes[0].Lines.Select(l => (l.MaterialCode, l.Quantity)));
    }

    [Fact]
    public void Production_in_progress_is_saved_and_restored()
    {
        // The "state" subfolder does not exist beforehand, so Save has to create it for this test
        // to pass.
        string path = Path.Combine(NewFolder(), "state", "production-state.json");
        var request = new ProductionRequest { GlobalAdditionalCharges = 12.5m };
        request.Orders.Add(new ProductionOrderLine { ProductCode = "P1", Quantity = 3m, AdditionalCharges = 1m, MarginPercent = 20m, VatPercent = 9m });
        request.Adjustments.Add(new MaterialAdjustment { MaterialCode = "M1", ExtraConsumption = 0.5m, Waste = 2m });

        new JsonProductionStateStore(path).Save(request);
        var loaded = new JsonProductionStateStore(path).Load();

        Assert.NotNull(loaded);
        Assert.Equal(12.5m, loaded.GlobalAdditionalCharges);
        var order = Assert.Single(loaded.Orders);
        Assert.Equal(("P1", 3m, 1m, 20m, 9m), (order.ProductCode, order.Quantity, order.AdditionalCharges, order.MarginPercent, order.VatPercent));
        var adjustment = Assert.Single(loaded.Adjustments);
        Assert.Equal(("M1", 0.5m, 2m), (adjustment.MaterialCode, adjustment.ExtraConsumption, adjustment.Waste));
    }

    internal static (AppSettingsService Service, AccessOptions Access, ExportOptions Export, JsonRecipeRepository Recipes, JsonProductionStateStore State, string Settings)
        Settings(string folder)
    {
        // Assemblage d'App.OnStartup lorsqu'aucune liste de bases n'est encore enregistrée.
        string settings = Path.Combine(folder, "appsettings.json");
        // The file stores a relative export folder and an empty database path, while the options
        // object holds the export path already resolved against the settings folder.
        File.WriteAllText(settings, """{ "Access": { "DatabasePath": "" }, "Export": { "OutputFolder": "Exports" } }""");
        var access = new AccessOptions();
        var export = new ExportOptions { OutputFolder = Path.Combine(folder, "Exports") };
        var recipes = new JsonRecipeRepository(Path.Combine(folder, "recipes.json"));
        var state = new JsonProductionStateStore(Path.Combine(folder, "production-state.json"));
        var profile = new DatabaseProfile { Id = "default", Name = "Base par défaut", RecipesPath = Path.Combine(folder, "recipes.json"), StatePath = Path.Combine(folder, "production-state.json") };
        // The same options and repository instances are returned to the test. The service changes
        // them in place, and the tests check those changes through them.
        return (new AppSettingsService(access, export, settings, recipes, state, [profile], "default", false), access, export, recipes, state, settings);
    }

    /// <summary>
    /// Reads appsettings.json through Microsoft.Extensions.Configuration, so the assertions see
    /// what a fresh start would load.
    /// </summary>
    private static IConfigurationRoot ReadLikeApp(string settings) =>
        new ConfigurationBuilder().SetBasePath(Path.GetDirectoryName(settings)!).AddJsonFile("appsettings.json").Build();

    [Fact]
    public async Task Settings_are_applied_and_written_where_App_reads_them()
    {
        string folder = NewFolder();
        var (service, access, export, _, _, settings) = Settings(folder);
        string database = Path.Combine(folder, "prod.mdb");

        // Each setter returns true because the value differs from the current one. The export
        // folder is given relative and comes back resolved in memory.
        Assert.True(await service.SetExportFolderAsync("Sorties"));
        Assert.True(await service.SetDatabasePathAsync(database));
        Assert.True(await service.SetContinueIfStockInsufficientAsync(true));

        Assert.Equal((Path.Combine(folder, "Sorties"), database, true), (export.OutputFolder, access.DatabasePath, export.ContinueIfStockInsufficient));
        var configuration = ReadLikeApp(settings);
        var readExport = configuration.GetSection("Export").Get<ExportOptions>()!;
        // The file keeps the relative name "Sorties", while the in-memory option holds the
        // absolute path.
        Assert.Equal(("Sorties", true), (readExport.OutputFolder, readExport.ContinueIfStockInsufficient));
        Assert.Equal(database, configuration.GetSection("Access").Get<AccessOptions>()!.DatabasePath);
    }

    [Fact]
    public async Task A_new_database_keeps_its_files_beside_it_and_becomes_current()
    {
        string folder = NewFolder();
        var (service, access, _, recipes, state, settings) = Settings(folder);
        string other = Path.Combine(folder, "atelier");
        Directory.CreateDirectory(other);
        // Recipes placed beside the future database must stay invisible to the default repository
        // until the switch, which the next assertion checks.
        await new JsonRecipeRepository(Path.Combine(other, "recipes.json")).SaveAsync([Recipe("PA", 1m, 0m, ("MA", 1m))]);
        Assert.Empty(await recipes.GetAllAsync());

        // The recipe and state files of the new profile are placed in the folder of the .mdb file,
        // and the profile is appended after "default" in the saved list.
        var profile = await service.AddDatabaseAsync("Atelier", Path.Combine(other, "atelier.mdb"), "pw");

        Assert.Equal((Path.Combine(other, "recipes.json"), Path.Combine(other, "production-state.json")), (profile.RecipesPath, profile.StatePath));
        Assert.Equal(["default", profile.Id], ReadLikeApp(settings).GetSection("Databases:Profiles").Get<List<DatabaseProfile>>()!.Select(p => p.Id));

        // Switching repoints the existing shared repository and state store instead of creating
        // new ones, which is why the earlier recipes object now returns "PA".
        await service.SwitchDatabaseAsync(profile.Id);

        Assert.Same(profile, service.CurrentDatabase);
        Assert.Equal(profile.Id, ReadLikeApp(settings)["Databases:ActiveId"]);
        Assert.Equal((Path.Combine(other, "atelier.mdb"), "pw"), (access.DatabasePath, access.Password));
        Assert.Equal("PA", Assert.Single(await recipes.GetAllAsync()).ProductCode);
        // Saving through the old state store object creates its file at the new profile's path.
        state.Save(new ProductionRequest());
        Assert.True(File.Exists(profile.StatePath));
    }

    /// <summary>
    /// Each password prompt takes the next queued answer, with null standing for a cancelled
    /// dialog. Queue.Dequeue throws once the queue is empty, so a test must queue exactly the
    /// prompts it expects. Confirm always answers true, and errors are recorded for assertions.
    /// </summary>
    internal sealed class FakeDialogs(params string?[] passwords) : IDialogService
    {
        private readonly Queue<string?> _passwords = new(passwords);
        public List<string> Errors { get; } = [];
        public void ShowInformation(string title, string message) { }
        public void ShowError(string title, string message) => Errors.Add(message);
        public bool Confirm(string title, string message) => true;
        public string? PromptForPassword(string title, string message) => _passwords.Dequeue();
        public string? PromptForNewPassword(string title, string message) => _passwords.Dequeue();
        public string? PickDatabaseFile(string? initialPath) => null;
        public string? PickFolder(string? initialPath) => null;
    }

    /// <summary>
    /// Writes an empty settings file for ChangePasswordAsync to update. It stores the hash of
    /// "secret" under the default salt, so unlocking with "secret" succeeds.
    /// </summary>
    internal static SecurityOptions Security(string folder)
    {
        string settings = Path.Combine(folder, "appsettings.json");
        File.WriteAllText(settings, "{}");
        var options = new SecurityOptions { SettingsFilePath = settings };
        options.PasswordHash = AccessControlService.ComputeHash(options.Salt, "secret");
        return options;
    }

    [Fact]
    public async Task Recipe_access_unlocks_changes_password_and_locks()
    {
        var options = Security(NewFolder());
        var access = new AccessControlService(options, new FakeDialogs("secret"));
        int changes = 0;
        // UnlockedChanged fires on each real state change: once on unlock, then once more on Lock,
        // giving 2.
        access.UnlockedChanged += () => changes++;

        Assert.True(access.EnsureUnlocked());
        Assert.True(access.IsUnlocked);
        Assert.Equal(1, changes);

        await access.ChangePasswordAsync("nouveau");
        var security = JsonNode.Parse(File.ReadAllText(options.SettingsFilePath))!["Security"]!;
        // The new salt and hash are read from the written file, not from memory, to show that the
        // password change was saved.
        var (salt, written) = (security["Salt"]!.GetValue<string>(), security["PasswordHash"]!.GetValue<string>());
        // Sel propre au mot de passe, et non le sel partagé ; dérivation lente, et non un seul SHA-256.
        Assert.NotEqual(new SecurityOptions().Salt, salt);
        Assert.Equal(AccessControlService.ComputeHash(salt, "nouveau"), written);
        Assert.NotEqual(Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(salt + ":nouveau"))), written);
        Assert.True(access.Verify("nouveau"));
        Assert.False(access.Verify("secret"));

        access.Lock();
        Assert.False(access.IsUnlocked);
        Assert.Equal(2, changes);
    }

    [Fact]
    public void Recipe_editor_follows_its_lines_and_gives_trimmed_codes()
    {
        // The stock is 0 because the editor's costs depend only on unit prices: M1 at 2 and M2 at
        // 0.5.
        var materials = new[] { Material("M1", 2m, 0m), Material("M2", 0.5m, 0m) }.ToDictionary(m => m.Code);
        // The lookup trims the code it receives, so the padded " M2 " below still resolves to M2's
        // price.
        var editor = new RecipeEditorViewModel(_ => null, code => materials.GetValueOrDefault(code.Trim()), Recipe("P1", 2m, 3m, ("M1", 4m)));

        // 4×2 = 8 for materials, plus the recipe charges of 3, gives 11.
        Assert.Equal((8m, 11m), (editor.MaterialCost, editor.TotalCost));
        var line = editor.CreateLine(" M2 ", 6m);
        editor.Lines.Add(line);
        editor.Lines[0].Quantity = 1m;
        // After the edits, 1×2 + 6×0.5 = 5 for materials, plus 3 in charges, gives 8. Editing a
        // line's quantity in place updates the totals without replacing the line.
        Assert.Equal((5m, 8m), (editor.MaterialCost, editor.TotalCost));

        editor.ProductCode = " P1 ";
        var model = editor.ToModel();
        // ToModel trims the padded product code and keeps the produced quantity and charges from
        // the original recipe.
        Assert.Equal(("P1", 2m, 3m), (model.ProductCode, model.ProducedQuantity, model.AdditionalCharges));
        Assert.Equal([("M1", 1m), ("M2", 6m)], model.Lines.Select(l => (l.MaterialCode, l.Quantity)));
    }

    [Fact]
    public void Batch_lines_raise_changes_carry_entries_and_reset()
    {
        var product = new ProductLineViewModel(Product("P1"), Recipe("P1", 1m, 0m));
        var material = new MaterialLineViewModel(Material("M1", 1m, 5m));
        int changes = 0;
        product.Changed += () => changes++;
        material.Changed += () => changes++;

        (product.Quantity, product.AdditionalCharges, product.MarginPercent, product.VatPercent) = (5m, 2m, 30m, 9m);
        (material.ExtraConsumption, material.Waste) = (1.5m, 0.25m);

        // Four product fields and two material fields were set, each raising Changed once.
        Assert.Equal(6, changes);
        var order = product.ToOrderLine();
        Assert.Equal(("P1", 5m, 2m, 30m, 9m), (order.ProductCode, order.Quantity, order.AdditionalCharges, order.MarginPercent, order.VatPercent));
        var adjustment = material.ToAdjustment();
        Assert.Equal(("M1", 1.5m, 0.25m), (adjustment.MaterialCode, adjustment.ExtraConsumption, adjustment.Waste));

        product.Reset();
        material.Reset();
        // Reset clears the quantity and charges but keeps the margin and VAT rates for the next
        // batch.
        Assert.Equal((0m, 0m, 30m, 9m), (product.Quantity, product.AdditionalCharges, product.MarginPercent, product.VatPercent));
        Assert.Equal((0m, 0m), (material.ExtraConsumption, material.Waste));
    }

    [Fact]
    public async Task Catalogue_refuses_an_unset_or_missing_database()
    {
        // An empty database path is refused with InvalidOperationException. A path to a missing
        // file gives FileNotFoundException instead.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new DaoCatalogRepository(new AccessOptions()).TestConnectionAsync());
        var missing = new AccessOptions { DatabasePath = Path.Combine(NewFolder(), "absente.mdb") };
        await Assert.ThrowsAsync<FileNotFoundException>(() => new DaoCatalogRepository(missing).TestConnectionAsync());
    }
}
