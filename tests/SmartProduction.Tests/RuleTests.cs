/*
 * Checks the rules and error paths behind the jobs, one class at a time, reusing the builders and
 * helpers of JobTests through a static import. The calculator cases go through a shared helper
 * that orders every product at one quantity with no charges. The others give each repository,
 * store, settings and access service bad or edge-case input directly, and check the value
 * returned, the messages or the exception type.
 */
using static Smart.Production.Tests.JobTests;

namespace Smart.Production.Tests;

/// <summary>Règles, branches et chemins d'erreur sur lesquels reposent les travaux, par classe.</summary>
public class RuleTests
{
    /// <summary>
    /// Orders every listed product at the same quantity, leaving charges, margin and VAT at their
    /// defaults, so the checks isolate validation from pricing.
    /// </summary>
    private static ProductionResult Calculate(decimal quantity, IReadOnlyList<FinishedProduct> products, IReadOnlyList<RawMaterial> materials, params Recipe[] recipes)
    {
        var request = new ProductionRequest();
        request.Orders.AddRange(products.Select(p => new ProductionOrderLine { ProductCode = p.Code, Quantity = quantity }));
        return new ProductionCalculator().Calculate(request, products, materials, recipes);
    }

    [Fact]
    public void Calculator_reports_missing_recipe_and_material_as_errors()
    {
        // SANS has no recipe, and P1's recipe names the unknown material INCONNUE. That makes two
        // errors, one per fault.
        var result = Calculate(1m, [Product("SANS"), Product("P1")], [Material("M1", 1m, 10m)], Recipe("P1", 1m, 0m, ("M1", 1m), ("INCONNUE", 1m)));

        Assert.True(result.HasErrors);
        Assert.Equal(2, result.Messages.Count(m => m.Severity == ValidationSeverity.Error));
        Assert.Contains(result.Messages, m => m.Text.Contains("SANS"));
        Assert.Contains(result.Messages, m => m.Text.Contains("INCONNUE"));
        // The product with no recipe is dropped, but P1 is still costed despite its unknown line.
        Assert.Equal(["P1"], result.Products.Select(p => p.ProductCode));
    }

    [Fact]
    public void Calculator_asks_for_a_quantity_when_none_is_entered()
    {
        // With a zero quantity, nothing is computed and one Info message asks for input. That
        // message does not count as an error.
        var result = Calculate(0m, [Product("P1")], [Material("M1", 1m, 10m)], Recipe("P1", 1m, 0m, ("M1", 1m)));

        var message = Assert.Single(result.Messages);
        Assert.Equal(ValidationSeverity.Info, message.Severity);
        Assert.False(result.HasErrors);
        Assert.Empty(result.Products);
    }

    [Fact]
    public void Calculator_warns_on_short_stock_and_missing_ProdKey()
    {
        // Three units at 1 of M1 each against a stock of 2 leave −1. P1 with ProdKey 0 adds the
        // second warning.
        var result = Calculate(3m, [Product("P1", key: 0)], [Material("M1", 1m, 2m), Material("M2", 1m, 10m)], Recipe("P1", 1m, 0m, ("M1", 1m), ("M2", 1m)));

        // Short stock and a missing key are warnings only, so the result stays usable.
        Assert.False(result.HasErrors);
        Assert.Equal(1, result.InsufficientStockCount);
        Assert.Equal(-1m, result.Materials.Single(m => m.MaterialCode == "M1").RemainingStock);
        Assert.Equal(2, result.Messages.Count(m => m.Severity == ValidationSeverity.Warning));
        Assert.Contains(result.Messages, m => m.Text.Contains("Stock insuffisant : M1"));
        Assert.Contains(result.Messages, m => m.Text.Contains("P1 n'a pas de ProdKey"));
    }

    [Fact]
    public void RoundUp_goes_away_from_zero_and_keeps_exact_values()
    {
        // −1.231 becomes −1.24, rounded away from zero, while the exact 1.23 stays unchanged.
        Assert.Equal(-1.24m, ExcelMath.RoundUp(-1.231m, 2));
        Assert.Equal(1.23m, ExcelMath.RoundUp(1.23m, 2));
    }

    [Fact]
    public async Task Recipe_repository_handles_missing_and_unreadable_files()
    {
        string folder = NewFolder();
        // A missing file reads as an empty list rather than an error.
        Assert.Empty(await new JsonRecipeRepository(Path.Combine(folder, "absent.json")).GetAllAsync());

        string broken = Path.Combine(folder, "recipes.json");
        // The truncated JSON must surface as InvalidDataException, not as an empty list like a
        // missing file.
        File.WriteAllText(broken, "{ \"Recipes\": [ ");
        await Assert.ThrowsAsync<InvalidDataException>(() => new JsonRecipeRepository(broken).GetAllAsync());
    }

    [Fact]
    public async Task Recipe_repository_reads_zero_produced_quantity_as_one_and_drops_blank_codes()
    {
        string path = Path.Combine(NewFolder(), "recipes.json");
        // The first recipe has a produced quantity of 0 and a blank material line. The second has
        // an empty product code and is dropped entirely.
        File.WriteAllText(path, """
            { "Recipes": [
              { "ProductCode": "P1", "ProducedQuantity": 0, "Lines": [ { "MaterialCode": "M1", "Quantity": 2 }, { "MaterialCode": " ", "Quantity": 1 } ] },
              { "ProductCode": "", "Lines": [ { "MaterialCode": "M1", "Quantity": 1 } ] }
            ] }
            """);

        var recipe = Assert.Single(await new JsonRecipeRepository(path).GetAllAsync());

        // A produced quantity of 0 is read as 1, which keeps the calculator's division by the
        // produced quantity defined.
        Assert.Equal(1m, recipe.ProducedQuantity);
        Assert.Equal("M1", Assert.Single(recipe.Lines).MaterialCode);
    }

    [Fact]
    public void State_store_loads_a_corrupt_file_as_nothing()
    {
        string path = Path.Combine(NewFolder(), "production-state.json");
        File.WriteAllText(path, "{ pas du json");

        // A corrupt state file loads as null, the same as having no saved production.
        Assert.Null(new JsonProductionStateStore(path).Load());
    }

    [Fact]
    public async Task Settings_refuse_empty_values_unknown_databases_and_report_no_change()
    {
        var (service, _, _, _, _, _) = Settings(NewFolder());

        // Setting values equal to the current ones returns false. The relative "Exports" matches
        // the resolved folder, so it counts as no change.
        Assert.False(await service.SetExportFolderAsync("Exports"));
        Assert.False(await service.SetContinueIfStockInsufficientAsync(false));
        await Assert.ThrowsAsync<ArgumentException>(() => service.SetExportFolderAsync(" "));
        await Assert.ThrowsAsync<ArgumentException>(() => service.SetDatabasePathAsync(""));
        await Assert.ThrowsAsync<ArgumentException>(() => service.AddDatabaseAsync(" ", "base.mdb", ""));
        await Assert.ThrowsAsync<ArgumentException>(() => service.AddDatabaseAsync("Base", " ", ""));
        // An unknown profile id is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SwitchDatabaseAsync("inconnue"));
    }

    [Fact]
    public async Task Access_refuses_a_wrong_password_a_cancelled_prompt_and_an_empty_new_password()
    {
        // The first prompt gets the wrong password "faux", and the second gets null, as if the
        // dialog were cancelled.
        var dialogs = new FakeDialogs("faux", null);
        var access = new AccessControlService(Security(NewFolder()), dialogs);

        Assert.False(access.EnsureUnlocked());
        // Only the wrong password shows an error.
        Assert.Equal(["Mot de passe incorrect."], dialogs.Errors);
        Assert.False(access.EnsureUnlocked());
        // The cancelled prompt fails silently, so the error list still holds one entry.
        Assert.Single(dialogs.Errors);
        Assert.False(access.IsUnlocked);
        // A blank new password is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => access.ChangePasswordAsync(" "));
    }
}
