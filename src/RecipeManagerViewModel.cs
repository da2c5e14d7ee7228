/*
 * Loads recipes from the repository into an observable list of editor view models, shows them
 * through a default collection view filtered by search text, and checks with the access service at
 * run time before any edit. Each editor's Changed event sets the dirty flag. Saving validates
 * every recipe against product and material tables built once in the constructor, then writes the
 * whole collection and marks each editor persisted. The access service's UnlockedChanged event
 * refreshes the lock-related properties and commands. Detach must be called at the end to remove
 * the handlers attached to the access service and to each editor.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Smart.Production.Wpf;

/// <summary>Orchestration de la fenêtre de gestion des fiches techniques (<c>recipes.json</c>).</summary>
public sealed partial class RecipeManagerViewModel : ObservableObject
{
    private readonly IRecipeRepository _repository;
    private readonly IAccessControlService _access;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Case-insensitive lookup tables used by Validate and by the lookup delegates handed to each
    /// editor; if two catalogue entries differ only by case, the one added later replaces the
    /// earlier.
    /// </summary>
    private readonly Dictionary<string, FinishedProduct> _productsByCode = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, RawMaterial> _materialsByCode = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Hand-written backing fields keep the setters private, and let IsBusy also re-query the Save
    /// and Reload commands.
    /// </summary>
    private bool _isDirty;
    private bool _isBusy;
    private string _statusMessage = "Consultation. Déverrouillez pour modifier.";

    public RecipeManagerViewModel(
        IRecipeRepository repository,
        IAccessControlService access,
        IDialogService dialogs,
        IReadOnlyList<FinishedProduct> products,
        IReadOnlyList<RawMaterial> materials)
    {
        _repository = repository;
        _access = access;
        _dialogs = dialogs;

        foreach (var product in products)
            _productsByCode[product.Code] = product;
        foreach (var material in materials)
            _materialsByCode[material.Code] = material;
        // Sorted copies feed the selectors; they are separate from the lookup dictionaries and may
        // still hold both entries of a case-only duplicate.
        Products = products.OrderBy(p => p.Code, StringComparer.OrdinalIgnoreCase).ToList();
        Materials = materials.OrderBy(m => m.Code, StringComparer.OrdinalIgnoreCase).ToList();

        // GetDefaultView returns the view shared by every binding to Recipes, so this Filter
        // applies wherever the collection is bound.
        RecipesView = CollectionViewSource.GetDefaultView(Recipes);
        RecipesView.Filter = FilterRecipe;
        // Must come after RecipesView is assigned, because the SearchText change handler calls
        // RecipesView.Refresh.
        SearchText = string.Empty;

        // Removed in Detach; until then the access service holds a reference to this view model.
        _access.UnlockedChanged += OnUnlockedChanged;
    }

    /// <summary>Fiches techniques éditées, filtrées au travers de <see cref="RecipesView"/>.</summary>
    public ObservableCollection<RecipeEditorViewModel> Recipes { get; } = [];

    public ICollectionView RecipesView { get; }

    /// <summary>Catalogue des produits finis (base Access) pour le sélecteur.</summary>
    public IReadOnlyList<FinishedProduct> Products { get; }

    /// <summary>Catalogue des matières premières (base Access) pour le sélecteur.</summary>
    public IReadOnlyList<RawMaterial> Materials { get; }

    /// <summary>
    /// Vrai si <c>recipes.json</c> a été effectivement réécrit au cours de la session.
    /// </summary>
    public bool RecipesChanged { get; private set; }

    /// <summary>
    /// Changing the selection re-queries Delete and AddLine availability, and
    /// OnSelectedRecipeChanged clears SelectedLine.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteRecipeCommand), nameof(AddLineCommand))]
    public partial RecipeEditorViewModel? SelectedRecipe { get; set; }

    [ObservableProperty]
    public partial RecipeLineEditorViewModel? SelectedLine { get; set; }

    [ObservableProperty]
    public partial string SearchText { get; set; }

    public bool IsDirty
    {
        get => _isDirty;
        private set => SetProperty(ref _isDirty, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // SetProperty returns false when the value is unchanged, so the commands are
            // re-queried only on a real transition.
            if (!SetProperty(ref _isBusy, value)) return;
            SaveCommand.NotifyCanExecuteChanged();
            ReloadCommand.NotifyCanExecuteChanged();
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Computed on each read; change notifications for it and IsReadOnly come only from
    /// OnUnlockedChanged.
    /// </summary>
    public bool IsUnlocked => _access.IsUnlocked;

    public bool IsReadOnly => !_access.IsUnlocked;

    /// <summary>Charge les fiches depuis <c>recipes.json</c>.</summary>
    public async Task LoadAsync()
    {
        // While true, CanRun disables Save and Reload, so a second load or save cannot start
        // during the await.
        IsBusy = true;
        try
        {
            var recipes = await _repository.GetAllAsync();
            // Handlers are removed before clearing, so discarded editors can no longer set the
            // dirty flag.
            foreach (var existing in Recipes)
                existing.Changed -= OnRecipeChanged;
            Recipes.Clear();
            foreach (var recipe in recipes.OrderBy(r => r.ProductCode, StringComparer.OrdinalIgnoreCase))
                Recipes.Add(Wrap(recipe));

            // Null when the file has no recipes; either way SelectedLine is reset by
            // OnSelectedRecipeChanged.
            SelectedRecipe = Recipes.FirstOrDefault();
            // A reload replaces unsaved edits without asking and counts the fresh list as clean.
            IsDirty = false;
            StatusMessage = $"{Recipes.Count} fiches techniques chargées.";
        }
        catch (Exception ex)
        {
            // If GetAllAsync throws, the existing list, selection and dirty flag stay as they
            // were.
            _dialogs.ShowError("Fiches techniques", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task ReloadAsync() => LoadAsync();

    [RelayCommand(CanExecute = nameof(CanUnlock))]
    private void Unlock()
    {
        // The status changes only when EnsureUnlocked returns true; command states follow from the
        // UnlockedChanged event.
        if (_access.EnsureUnlocked())
            StatusMessage = "Modification déverrouillée pour cette session.";
    }

    [RelayCommand(CanExecute = nameof(CanLock))]
    private void Lock()
    {
        _access.Lock();
        StatusMessage = "Modification verrouillée.";
    }

    [RelayCommand(CanExecute = nameof(CanChangePassword))]
    private async Task ChangePasswordAsync()
    {
        var password = _dialogs.PromptForNewPassword("Changer le mot de passe", "Saisissez le nouveau mot de passe des fiches techniques.");
        // Null means the prompt was cancelled, so nothing is sent to the access service.
        if (password is null) return;
        try
        {
            await _access.ChangePasswordAsync(password);
            _dialogs.ShowInformation("Mot de passe", "Le mot de passe a été modifié.");
            StatusMessage = "Mot de passe modifié.";
        }
        catch (Exception ex)
        {
            _dialogs.ShowError("Mot de passe", ex.Message);
        }
    }

    /// <summary>
    /// Editing commands call this at execution time, so an enabled button still cannot change data
    /// while the access service reports locked.
    /// </summary>
    private bool RequireUnlock()
    {
        if (_access.EnsureUnlocked()) return true;
        StatusMessage = "Action annulée : accès non autorisé.";
        return false;
    }

    [RelayCommand]
    private void AddRecipe()
    {
        if (!RequireUnlock()) return;
        // Évite de créer une fiche dans une liste masquée par le filtre de recherche.
        SearchText = string.Empty;
        // A null model gives an empty editor; Validate rejects it until a product code is chosen,
        // which blocks saving.
        var recipe = Wrap(null);
        Recipes.Add(recipe);
        SelectedRecipe = recipe;
        IsDirty = true;
        StatusMessage = "Nouvelle fiche : choisissez un produit fini puis enregistrez.";
    }

    [RelayCommand(CanExecute = nameof(CanEditSelectedRecipe))]
    private async Task DeleteRecipeAsync()
    {
        var recipe = SelectedRecipe;
        // The unlock check runs before the confirmation dialog, so a refused unlock never asks to
        // confirm.
        if (recipe is null || !RequireUnlock()) return;
        if (!_dialogs.Confirm("Supprimer la fiche", $"Supprimer définitivement la fiche technique {recipe.DisplayLabel} ?")) return;

        // Detached first so the removed editor no longer sets the dirty flag.
        recipe.Changed -= OnRecipeChanged;
        Recipes.Remove(recipe);
        SelectedRecipe = Recipes.FirstOrDefault();
        // When another recipe is invalid, the deletion stays only in memory and IsDirty stays
        // true; a failed write leaves the error from PersistAsync and the dirty flag set.
        IsDirty = true;
        // Une suppression est persistée immédiatement si les fiches sont valides : alignée sur l'enregistrement global.
        if (Validate().Count > 0)
            StatusMessage = "Fiche supprimée : corrigez les fiches non valides puis enregistrez.";
        else if (await PersistAsync())
            StatusMessage = "Fiche supprimée et enregistrée.";
    }

    [RelayCommand(CanExecute = nameof(CanEditSelectedRecipe))]
    private void AddLine()
    {
        var recipe = SelectedRecipe;
        if (recipe is null || !RequireUnlock()) return;
        // The new line starts with an empty material code and a quantity of 1, so Validate reports
        // it until a material is chosen.
        var line = recipe.CreateLine(string.Empty, 1m);
        recipe.Lines.Add(line);
        SelectedLine = line;
        IsDirty = true;
    }

    [RelayCommand(CanExecute = nameof(CanRemoveLine))]
    private void RemoveLine(RecipeLineEditorViewModel? line)
    {
        var recipe = SelectedRecipe;
        if (recipe is null || line is null || !RequireUnlock()) return;
        // DetachLine runs before the line leaves the collection, and RaiseTotals runs after, once
        // only the remaining lines are left.
        recipe.DetachLine(line);
        recipe.Lines.Remove(line);
        recipe.RaiseTotals();
        IsDirty = true;
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task SaveAsync()
    {
        if (!RequireUnlock()) return;
        // The whole collection is checked, not just the selection: one invalid recipe blocks the
        // save, and every message is shown on its own line.
        var errors = Validate();
        if (errors.Count > 0)
        {
            _dialogs.ShowError("Fiches techniques non valides", string.Join(Environment.NewLine, errors));
            return;
        }

        if (await PersistAsync())
            StatusMessage = $"{Recipes.Count} fiches enregistrées dans recipes.json.";
    }

    /// <summary>Persiste intégralement la collection. Retourne <see langword="true"/> en cas de succès.</summary>
    private async Task<bool> PersistAsync()
    {
        IsBusy = true;
        try
        {
            // Every recipe is written, changed or not; MarkPersisted runs only after SaveAsync
            // returns, so on an exception IsDirty and RecipesChanged keep their values.
            await _repository.SaveAsync(Recipes.Select(r => r.ToModel()));
            foreach (var recipe in Recipes)
                recipe.MarkPersisted();
            IsDirty = false;
            // Once set, this stays true for the session, even after a later reload.
            RecipesChanged = true;
            return true;
        }
        catch (Exception ex)
        {
            _dialogs.ShowError("Enregistrement", ex.Message);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanRun() => !IsBusy;

    private bool CanUnlock() => !IsUnlocked;

    private bool CanLock() => IsUnlocked;

    private bool CanChangePassword() => IsUnlocked;

    private bool CanEditSelectedRecipe() => SelectedRecipe is not null;

    /// <summary>
    /// Takes the command parameter, so it depends on the line passed by the binding and not on
    /// SelectedLine.
    /// </summary>
    private bool CanRemoveLine(RecipeLineEditorViewModel? line) => line is not null;

    /// <summary>
    /// Valide l'ensemble des fiches contre les catalogues : codes renseignés, dédoublonnés, produit
    /// et matières référencés, et quantités strictement positives.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        // Shared across all recipes, to detect one product code used by two recipes.
        var seenProducts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var recipe in Recipes)
        {
            // Trimming makes whitespace-only codes empty; for example "A1" and " a1 " count as the
            // same product and the second is reported as a duplicate.
            var code = recipe.ProductCode.Trim();
            var label = string.IsNullOrEmpty(code) ? "(fiche sans code)" : code;

            // With no product code, the quantity, line and material checks for that recipe are
            // skipped.
            if (string.IsNullOrEmpty(code))
                errors.Add("Une fiche n'a pas de code produit fini.");
            else
            {
                if (!_productsByCode.ContainsKey(code))
                    errors.Add($"{label} : ce code n'existe pas dans le catalogue des produits finis.");
                // Each repeat after the first adds a message, so three recipes for one code give
                // two messages.
                if (!seenProducts.Add(code))
                    errors.Add($"{label} : cette fiche est définie plusieurs fois.");

                if (recipe.ProducedQuantity <= 0)
                    errors.Add($"{label} : la quantité produite (FT) doit être supérieure à 0.");
                if (recipe.Lines.Count == 0)
                    errors.Add($"{label} : la fiche ne contient aucune matière première.");

                // Scoped to one recipe, so a material may appear in several recipes but only once
                // within each.
                var seenMaterials = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var line in recipe.Lines)
                {
                    var materialCode = line.MaterialCode.Trim();
                    if (string.IsNullOrEmpty(materialCode))
                    {
                        errors.Add($"{label} : une ligne n'a pas de code matière première.");
                        // An empty material code skips the catalogue, duplicate and quantity
                        // checks for that line.
                        continue;
                    }

                    if (!_materialsByCode.ContainsKey(materialCode))
                        errors.Add($"{label} : la matière première {materialCode} n'existe pas dans la base.");
                    if (!seenMaterials.Add(materialCode))
                        errors.Add($"{label} : la matière première {materialCode} apparaît plusieurs fois.");
                    if (line.Quantity <= 0)
                        errors.Add($"{label} / {materialCode} : la quantité doit être supérieure à 0.");
                }
            }
        }

        return errors;
    }

    /// <summary>Libère l'abonnement aux évènements du service d'accès à la fermeture de la fenêtre.</summary>
    public void Detach()
    {
        _access.UnlockedChanged -= OnUnlockedChanged;
        foreach (var recipe in Recipes)
            recipe.Changed -= OnRecipeChanged;
    }

    /// <summary>
    /// The editor gets the two lookup methods, so it resolves codes against the same tables that
    /// Validate uses.
    /// </summary>
    private RecipeEditorViewModel Wrap(Recipe? recipe)
    {
        var editor = new RecipeEditorViewModel(LookupProduct, LookupMaterial, recipe);
        editor.Changed += OnRecipeChanged;
        return editor;
    }

    private void OnRecipeChanged() => IsDirty = true;

    private void OnUnlockedChanged()
    {
        OnPropertyChanged(nameof(IsUnlocked));
        OnPropertyChanged(nameof(IsReadOnly));
        UnlockCommand.NotifyCanExecuteChanged();
        LockCommand.NotifyCanExecuteChanged();
        ChangePasswordCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Whitespace-only codes give null; other codes are trimmed and matched without regard to case.
    /// </summary>
    private FinishedProduct? LookupProduct(string code) =>
        string.IsNullOrWhiteSpace(code) ? null : _productsByCode.GetValueOrDefault(code.Trim());

    private RawMaterial? LookupMaterial(string code) =>
        string.IsNullOrWhiteSpace(code) ? null : _materialsByCode.GetValueOrDefault(code.Trim());

    /// <summary>
    /// An empty or blank search shows everything; otherwise the text is matched anywhere in the
    /// code or designation, ignoring case, so "ab" matches code "XAB1".
    /// </summary>
    private bool FilterRecipe(object item)
    {
        if (string.IsNullOrWhiteSpace(SearchText)) return true;
        if (item is not RecipeEditorViewModel recipe) return false;
        return recipe.ProductCode.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
            || recipe.Designation.Contains(SearchText, StringComparison.OrdinalIgnoreCase);
    }

    partial void OnSelectedRecipeChanged(RecipeEditorViewModel? value) => SelectedLine = null;

    /// <summary>
    /// Refresh runs the filter again on every item, including the first time from the constructor.
    /// </summary>
    partial void OnSearchTextChanged(string value) => RecipesView.Refresh();
}
