/*
 * Turns a production request into per-product costs and quote prices, per-material consumption and
 * validation messages. Calculate indexes the catalogs by code, ignoring case. It then makes one
 * pass over the nonzero orders, costing one recipe sheet per product and adding up material needs
 * scaled by the number of sheets. BuildMaterialResults merges those needs with the summed extra
 * consumption and waste, and hands back the global charges increased by the cost of those
 * adjustments. A second pass gives each product its individual cost, spreads the global charges in
 * proportion to it, and derives rounded unit costs and quote prices.
 */
namespace Smart.Production.Wpf;

/// <summary>
/// Calcule le coût de production :
/// 1. coût de chaque produit = charges propres + Σ (qté FT × prix des matières) ;
/// 2. charges globales distribuées proportionnellement au coût de chaque produit ;
/// 3. consommation de matières = Σ (qté FT × quantité à produire / quantité produite par fiche)
///    + déchets + consommations supplémentaires.
/// </summary>
public sealed class ProductionCalculator
{
    public ProductionResult Calculate(
        ProductionRequest request,
        IReadOnlyList<FinishedProduct> products,
        IReadOnlyList<RawMaterial> materials,
        IReadOnlyList<Recipe> recipes)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Lookups ignore case, so codes that differ only in case count as duplicates, and
        // ToDictionary throws ArgumentException on any repeated code.
        var productByCode = products.ToDictionary(p => p.Code, StringComparer.OrdinalIgnoreCase);
        var materialByCode = materials.ToDictionary(m => m.Code, StringComparer.OrdinalIgnoreCase);
        var recipeByCode = recipes.ToDictionary(r => r.ProductCode, StringComparer.OrdinalIgnoreCase);
        var messages = new List<ValidationMessage>();

        // Only zero quantities are dropped; negative quantities stay and yield negative batches,
        // requirements and costs.
        var activeOrders = request.Orders.Where(o => o.Quantity != 0m).ToList();

        // --- 1. Charges propres et besoins en matières des produits en cours ---
        var requirements = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var recipeCostByProduct = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

        foreach (var order in activeOrders)
        {
            if (!recipeByCode.TryGetValue(order.ProductCode, out var recipe))
            {
                messages.Add(new ValidationMessage(ValidationSeverity.Error,
                    $"Aucune fiche technique définie pour le produit {order.ProductCode}."));
                continue;
            }

            if (recipe.ProducedQuantity <= 0m)
            {
                messages.Add(new ValidationMessage(ValidationSeverity.Error,
                    $"Fiche technique {order.ProductCode} : la quantité produite (FT) doit être supérieure à 0."));
                continue;
            }

            // Number of recipe sheets needed, possibly fractional: 25 units ordered from a sheet
            // producing 10 gives 2.5.
            var batches = order.Quantity / recipe.ProducedQuantity;
            // recipeCost is the cost of one sheet, meaning its own charges plus each line at the
            // material's unit price. It is scaled by batches only in step 4, whereas the
            // requirements below are scaled at once.
            var recipeCost = recipe.AdditionalCharges;

            foreach (var line in recipe.Lines)
            {
                if (!materialByCode.TryGetValue(line.MaterialCode, out var material))
                {
                    messages.Add(new ValidationMessage(ValidationSeverity.Error,
                        $"Matière première {line.MaterialCode} (fiche {order.ProductCode}) introuvable dans la base."));
                    // A line with an unknown material adds neither cost nor requirement, so the
                    // sheet is costed without it.
                    continue;
                }

                recipeCost += line.Quantity * material.UnitPrice;
                requirements.TryGetValue(line.MaterialCode, out var current);
                requirements[line.MaterialCode] = current + line.Quantity * batches;
            }

            recipeCostByProduct[order.ProductCode] = recipeCost;
        }

        // --- 2. Consommations supplémentaires / déchets par matière ---
        var adjustmentByMaterial = request.Adjustments
            .GroupBy(a => a.MaterialCode, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (Extra: g.Sum(x => x.ExtraConsumption), Waste: g.Sum(x => x.Waste)),
                StringComparer.OrdinalIgnoreCase);

        // --- 3. Lignes de matières ---
        var materialResults = BuildMaterialResults(
            requirements, adjustmentByMaterial, request.GlobalAdditionalCharges,
            materialByCode, messages, out var globalCharges);

        // --- 4. Charges globales distribuées + lignes de produits ---
        var individualCostByProduct = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var order in activeOrders)
        {
            // Repeats the step 1 checks so that orders already reported as errors are skipped
            // without a second message.
            if (!recipeByCode.TryGetValue(order.ProductCode, out var recipe) || recipe.ProducedQuantity <= 0m)
                continue;

            var batches = order.Quantity / recipe.ProducedQuantity;
            var recipeCost = recipeCostByProduct.GetValueOrDefault(order.ProductCode);
            // Example: order charges 20, sheet cost 50 and 2.5 batches give 20 + 2.5 × 50 = 145.
            individualCostByProduct[order.ProductCode] = order.AdditionalCharges + batches * recipeCost;
        }

        var totalProductCost = individualCostByProduct.Values.Sum();
        var productResults = new List<ProducedProductResult>(activeOrders.Count);

        foreach (var order in activeOrders)
        {
            if (!individualCostByProduct.TryGetValue(order.ProductCode, out var individual))
                continue;

            // A product missing from the catalog leaves this null, giving an empty designation and
            // a key of 0, which triggers the missing-key warning below.
            productByCode.TryGetValue(order.ProductCode, out var catalogProduct);

            // Share of the summed individual costs: with individual costs 145 and 55 (total 200),
            // the rates are 0.725 and 0.275.
            var rate = ExcelMath.SafeDivide(individual, totalProductCost);
            // globalCharges already include the extra consumption and waste cost from
            // BuildMaterialResults. With global charges of 40: 40 × 0.725 = 29, so the final cost
            // is 174.
            var distributedGlobal = globalCharges * rate;
            var finalCost = individual + distributedGlobal;
            var rawUnitCost = order.Quantity == 0m ? 0m : finalCost / order.Quantity;
            // The unit cost (174 / 25 = 6.96) is rounded before the margin is applied, so quote
            // prices derive from the rounded value; with a 25 % margin, 6.96 gives 8.70.
            var unitCost = ExcelMath.RoundUp(rawUnitCost, 2);
            // Prix de vente = coût productif (arrondi supérieur) + marge.
            var quoteUnitPriceHt = ExcelMath.RoundUp((100m + order.MarginPercent) * unitCost / 100m, 2);
            // VAT is applied to the rounded pretax price, and the result is not rounded again:
            // 8.70 with 20 % VAT gives 10.44.
            var quoteUnitPriceTtc = (100m + order.VatPercent) / 100m * quoteUnitPriceHt;

            productResults.Add(new ProducedProductResult
            {
                ProductCode = order.ProductCode,
                Designation = catalogProduct?.Designation ?? string.Empty,
                ProductKey = catalogProduct?.ProductKey ?? 0,
                Quantity = order.Quantity,
                RecipeCost = recipeCostByProduct.GetValueOrDefault(order.ProductCode),
                IndividualCost = individual,
                ParticipationRate = rate,
                DistributedGlobalCharges = distributedGlobal,
                FinalCost = finalCost,
                RawUnitCost = rawUnitCost,
                UnitCost = unitCost,
                QuoteUnitPriceHt = quoteUnitPriceHt,
                QuoteUnitPriceTtc = quoteUnitPriceTtc,
                MarginPercent = order.MarginPercent,
                VatPercent = order.VatPercent,
            });
        }

        // Same negative-remaining-stock condition as the warnings below.
        var insufficient = materialResults.Count(m => m.RemainingStock < 0m);

        if (activeOrders.Count == 0)
            messages.Add(new ValidationMessage(ValidationSeverity.Info,
                "Saisissez une quantité de production pour au moins un produit fini."));

        foreach (var material in materialResults.Where(m => m.RemainingStock < 0m))
            messages.Add(new ValidationMessage(ValidationSeverity.Warning,
                $"Stock insuffisant : {material.MaterialCode} - {material.Designation} (manque {Math.Abs(material.RemainingStock):N3})."));

        foreach (var product in productResults.Where(p => p.ProductKey <= 0))
            messages.Add(new ValidationMessage(ValidationSeverity.Warning,
                $"{product.ProductCode} n'a pas de ProdKey : la ligne sera ignorée à l'export SmartCom."));

        foreach (var material in materialResults.Where(m => m.ProductKey <= 0 && m.TotalQuantity > 0m))
            messages.Add(new ValidationMessage(ValidationSeverity.Warning,
                $"{material.MaterialCode} n'a pas de ProdKey : la ligne sera ignorée à l'export SmartCom."));

        // GlobalCost sums unrounded costs, while RoundedGlobalCost uses the rounded unit costs, so
        // the two can differ by each product's rounding.
        return new ProductionResult
        {
            Products = productResults,
            Materials = materialResults,
            Messages = messages,
            GlobalCharges = globalCharges,
            GlobalCost = globalCharges + totalProductCost,
            RoundedGlobalCost = productResults.Sum(p => p.UnitCost * p.Quantity),
            QuoteTotalHt = productResults.Sum(p => p.QuoteUnitPriceHt * p.Quantity),
            QuoteTotalTtc = productResults.Sum(p => p.QuoteUnitPriceTtc * p.Quantity),
            InsufficientStockCount = insufficient,
        };
    }

    /// <summary>
    /// Builds one line per material that has a recipe requirement or a nonzero adjustment, sorted
    /// by code, and returns through the out parameter the global charges plus the cost of all extra
    /// consumption and waste.
    /// </summary>
    private static List<MaterialConsumptionResult> BuildMaterialResults(
        Dictionary<string, decimal> requirements,
        Dictionary<string, (decimal Extra, decimal Waste)> adjustments,
        decimal globalCharges,
        Dictionary<string, RawMaterial> materialByCode,
        List<ValidationMessage> messages,
        out decimal globalChargesWithAdjustments)
    {
        // Toutes les matières ayant un besoin ou un ajustement non nul.
        var codes = requirements.Keys
            .Concat(adjustments.Where(a => a.Value.Extra != 0m || a.Value.Waste != 0m).Select(a => a.Key))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var results = new List<MaterialConsumptionResult>(codes.Count);
        globalChargesWithAdjustments = globalCharges;

        foreach (var code in codes)
        {
            // Requirement keys come only from materials found in step 1, so this error can only
            // arise from an adjustment on an unknown code.
            if (!materialByCode.TryGetValue(code, out var material))
            {
                messages.Add(new ValidationMessage(ValidationSeverity.Error,
                    $"Matière première {code} introuvable dans la base."));
                continue;
            }

            // Missing entries default to 0 and to (0, 0), so a material with only an adjustment
            // gets a zero requirement, and the reverse.
            requirements.TryGetValue(code, out var requirement);
            adjustments.TryGetValue(code, out var adjustment);
            var totalQuantity = adjustment.Extra + adjustment.Waste + requirement;

            // Only adjustments are charged here, because recipe requirements are already priced
            // into product costs. For example, extra 2 and waste 1 at unit price 4 add 12 to the
            // global charges.
            globalChargesWithAdjustments += (adjustment.Extra + adjustment.Waste) * material.UnitPrice;

            results.Add(new MaterialConsumptionResult
            {
                MaterialCode = material.Code,
                Designation = material.Designation,
                ProductKey = material.ProductKey,
                UnitPrice = material.UnitPrice,
                RecipeRequirement = requirement,
                ExtraConsumption = adjustment.Extra,
                Waste = adjustment.Waste,
                TotalQuantity = totalQuantity,
                Stock = material.Stock,
                RemainingStock = material.Stock - totalQuantity,
            });
        }

        return results.OrderBy(m => m.MaterialCode, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
