/*
 * Drives a WPF production screen. It loads finished products, raw materials and recipes, lets the
 * user build a batch of product lines with per-material adjustments, and recomputes everything
 * through ProductionCalculator whenever an input changes. Each Recalculate builds a
 * ProductionRequest, copies per-code results back onto the line view models, and replaces Messages
 * and Result. It also schedules a one-second debounced save of the request through the state
 * store. LoadAsync swaps in new data only after every read succeeds, then restores the saved
 * batch. Database switches flush pending state first and roll back the selection when loading
 * fails.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Smart.Production.Wpf;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly ICatalogRepository _catalog;
    private readonly IRecipeRepository _recipes;
    private readonly IProductionExportService _export;
    private readonly ProductionCalculator _calculator;
    private readonly IDialogService _dialogs;
    private readonly INavigationService _navigation;
    private readonly IProductionStateStore _state;
    private readonly IAppSettingsService _settings;
    /// <summary>
    /// Debounce timer: each ScheduleStateSave restarts it, so the save happens one second after the
    /// last recalculation, not once per edit.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _stateSaveTimer;
    /// <summary>
    /// Latest request not yet written to the state store; null means there is nothing to save.
    /// </summary>
    private ProductionRequest? _pendingState;
    /// <summary>
    /// While true, Recalculate returns at once. Bulk edits set it so each line's Changed event does
    /// not run a full calculation and save a half-built batch.
    /// </summary>
    private bool _suspendRecalculation;
    /// <summary>
    /// While true, OnSelectedDatabaseChanged ignores assignments, so code can set SelectedDatabase
    /// without it being taken as a user request to switch databases.
    /// </summary>
    private bool _suppressDatabaseSwitch;

    private bool _isBusy;

    public MainViewModel(
        ICatalogRepository catalog,
        IRecipeRepository recipes,
        IProductionExportService export,
        ProductionCalculator calculator,
        IDialogService dialogs,
        INavigationService navigation,
        IProductionStateStore state,
        IAppSettingsService settings)
    {
        _catalog = catalog;
        _recipes = recipes;
        _export = export;
        _calculator = calculator;
        _dialogs = dialogs;
        _navigation = navigation;
        _state = state;
        _settings = settings;

        // A DispatcherTimer ticks on the UI thread, so FlushState runs on the same thread as the
        // rest of the view model.
        _stateSaveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _stateSaveTimer.Tick += (_, _) => FlushState();

        AvailableProductsView = CollectionViewSource.GetDefaultView(AvailableProducts);
        AvailableProductsView.Filter = FilterProduct;
        MaterialsView = CollectionViewSource.GetDefaultView(Materials);
        MaterialsView.Filter = FilterMaterial;

        // Export availability depends on Batch.Count, so every add, remove or clear re-evaluates
        // the command.
        Batch.CollectionChanged += (_, _) => ExportCommand.NotifyCanExecuteChanged();

        foreach (var profile in _settings.Databases)
        {
            Databases.Add(profile);
        }

        // Without the flag, this initial selection would start a database switch during
        // construction. If no profile matches the current id, the selection stays null.
        _suppressDatabaseSwitch = true;
        SelectedDatabase = Databases.FirstOrDefault(d => d.Id == _settings.CurrentDatabase.Id);
        _suppressDatabaseSwitch = false;

        // The change from null to empty raises OnSearchTextChanged and refreshes the product view.
        // FilterProduct shows everything for either value.
        SearchText = string.Empty;
    }

    public ObservableCollection<DatabaseProfile> Databases { get; } = new();
    public ICollectionView AvailableProductsView { get; }
    public ObservableCollection<FinishedProduct> AvailableProducts { get; } = new();
    public ObservableCollection<ProductLineViewModel> Batch { get; } = new();
    public ICollectionView MaterialsView { get; }
    public ObservableCollection<MaterialLineViewModel> Materials { get; } = new();
    public ObservableCollection<ValidationMessage> Messages { get; } = new();

    [ObservableProperty]
    public partial DatabaseProfile? SelectedDatabase { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddSelectedProductCommand))]
    public partial FinishedProduct? SelectedAvailableProduct { get; set; }

    [ObservableProperty] public partial ProductLineViewModel? SelectedBatchLine { get; set; }
    [ObservableProperty] public partial string? SearchText { get; set; }
    [ObservableProperty] public partial bool ShowAllMaterials { get; set; }
    [ObservableProperty] public partial decimal GlobalAdditionalCharges { get; set; }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Commands are only re-queried when the busy state actually flips. These five commands
            // read IsBusy in their CanExecute.
            if (!SetProperty(ref _isBusy, value))
            {
                return;
            }

            LoadCommand.NotifyCanExecuteChanged();
            ExportCommand.NotifyCanExecuteChanged();
            ManageRecipesCommand.NotifyCanExecuteChanged();
            SettingsCommand.NotifyCanExecuteChanged();
            AddDatabaseCommand.NotifyCanExecuteChanged();
        }
    }

    private string _statusMessage = "Prêt.";
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }

    private ProductionResult _result = new ProductionResult();
    public ProductionResult Result
    {
        get => _result;
        // The notifications are raised unconditionally, even for the same instance, because the
        // summary properties below are all read from Result.
        private set
        {
            _result = value;
            OnPropertyChanged(nameof(Result));
            OnPropertyChanged(nameof(GlobalCharges));
            OnPropertyChanged(nameof(GlobalCost));
            OnPropertyChanged(nameof(RoundedGlobalCost));
            OnPropertyChanged(nameof(QuoteTotalHt));
            OnPropertyChanged(nameof(QuoteTotalTtc));
            OnPropertyChanged(nameof(InsufficientStockCount));
            OnPropertyChanged(nameof(HasStockIssue));
        }
    }

    public decimal GlobalCharges => Result.GlobalCharges;
    public decimal GlobalCost => Result.GlobalCost;
    public decimal RoundedGlobalCost => Result.RoundedGlobalCost;
    public decimal QuoteTotalHt => Result.QuoteTotalHt;
    public decimal QuoteTotalTtc => Result.QuoteTotalTtc;
    public int InsufficientStockCount => Result.InsufficientStockCount;
    public bool HasStockIssue => Result.InsufficientStockCount > 0;

    private bool CanRun() => !IsBusy;
    private bool CanExport() => !IsBusy && Batch.Count > 0;

    /// <summary>
    /// Returns whether loading succeeded, so SettingsAsync and SwitchDatabaseAsync can decide what
    /// to do next. Errors are reported here and never rethrown.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    public async Task<bool> LoadAsync()
    {
        IsBusy = true;
        StatusMessage = "Connexion à la base Access…";
        try
        {
            await _catalog.TestConnectionAsync();
            // Rien n'est remplacé tant que tout n'est pas lu : un échec laisse les données affichées cohérentes.
            var products = await _catalog.GetFinishedProductsAsync();
            var materials = await _catalog.GetRawMaterialsAsync();
            var recipes = await _recipes.GetAllAsync();
            // Two recipes whose product codes differ only by case make ToDictionary throw. The
            // catch then runs and none of the cached data is replaced.
            var recipeByCode = recipes.ToDictionary(r => r.ProductCode, StringComparer.OrdinalIgnoreCase);
            (_allProducts, _allMaterials, _allRecipes, _recipeByCode) = (products, materials, recipes, recipeByCode);

            // Suppresses calculation while material lines are subscribed and saved lines are
            // restored. One Recalculate runs afterwards.
            _suspendRecalculation = true;
            AvailableProducts.Clear();
            foreach (var product in _allProducts.OrderBy(p => p.Code, StringComparer.OrdinalIgnoreCase)) AvailableProducts.Add(product);
            Materials.Clear();
            // Rebuilt together with Materials because RestoreState looks up adjustments in it, so
            // it must be filled before RestoreState runs.
            _materialsByCode.Clear();
            foreach (var material in _allMaterials.OrderBy(m => m.Code, StringComparer.OrdinalIgnoreCase))
            {
                var vm = new MaterialLineViewModel(material);
                vm.Changed += Recalculate;
                _materialsByCode[material.Code] = vm;
                Materials.Add(vm);
            }
            Batch.Clear();
            var restored = RestoreState();
            _suspendRecalculation = false;
            // Runs once over the restored batch, which also schedules a save of the restored
            // request.
            Recalculate();
            StatusMessage = $"{_allProducts.Count} produits finis, {_allMaterials.Count} matières premières, {_allRecipes.Count} fiches techniques chargées."
                + (restored > 0 ? $" Production en cours restaurée ({restored} lignes)." : string.Empty);
            return true;
        }
        catch (Exception ex)
        {
            // The failure may occur after the flag was set. Leaving it true would silently disable
            // every later recalculation.
            _suspendRecalculation = false;
            StatusMessage = "Échec du chargement.";
            _dialogs.ShowError("Chargement des données", ex.Message);
            return false;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(CanAddSelectedProduct))]
    private void AddSelectedProduct()
    {
        var product = SelectedAvailableProduct;
        if (product is null) return;
        // Each product code appears at most once in the batch, compared case-insensitively. Adding
        // it again just selects the existing line.
        var existing = Batch.FirstOrDefault(b => string.Equals(b.Code, product.Code, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) { SelectedBatchLine = existing; return; }
        // A product without a recipe is still added, with a null recipe, and the status bar tells
        // the user.
        _recipeByCode.TryGetValue(product.Code, out var recipe);
        var line = new ProductLineViewModel(product, recipe);
        line.Changed += Recalculate;
        Batch.Add(line);
        SelectedBatchLine = line;
        if (recipe is null) StatusMessage = $"{product.Code} n'a pas de fiche technique : ajoutez-la dans recipes.json.";
        // FilterMaterial shows materials used by batch recipes, so adding a line can change which
        // materials are visible.
        MaterialsView.Refresh();
        Recalculate();
    }
    private bool CanAddSelectedProduct() => SelectedAvailableProduct is not null;

    [RelayCommand(CanExecute = nameof(CanRemoveBatchLine))]
    private void RemoveBatchLine(ProductLineViewModel? line)
    {
        if (line is null) return;
        // Detached so that edits to the removed line no longer trigger recalculation.
        line.Changed -= Recalculate;
        Batch.Remove(line);
        MaterialsView.Refresh();
        Recalculate();
    }
    private bool CanRemoveBatchLine(ProductLineViewModel? line) => line is not null;

    [RelayCommand]
    private void Reset()
    {
        // Setting GlobalAdditionalCharges would call Recalculate by itself. The suspension
        // collapses all resets into the single calculation that follows. Batch lines themselves
        // are kept.
        _suspendRecalculation = true;
        GlobalAdditionalCharges = 0;
        foreach (var line in Batch) line.Reset();
        foreach (var material in Materials) material.Reset();
        _suspendRecalculation = false;
        Recalculate();
        StatusMessage = "Saisies réinitialisées.";
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task ManageRecipesAsync()
    {
        // The recipe manager works from the cached lists, which stay empty until a load succeeds.
        if (_allProducts.Count == 0 || _allMaterials.Count == 0)
        {
            _dialogs.ShowError("Fiches techniques", "Chargez d'abord les données depuis la base Access (Actualiser la base).");
            return;
        }
        // Recipes are reloaded only when the manager returns true.
        if (_navigation.ShowRecipeManager(_allProducts, _allMaterials))
        {
            await RefreshRecipesAsync();
        }
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task SettingsAsync()
    {
        var result = _navigation.ShowSettings(_settings.DatabasePath, _settings.ExportFolder);
        // A null result means the dialog was cancelled.
        if (result is null)
        {
            return;
        }

        try
        {
            await _settings.SetExportFolderAsync(result.ExportFolder);
            // The export folder is saved first. Data is reloaded only when SetDatabasePathAsync
            // returns true, and the success status is shown only if LoadAsync succeeds.
            if (await _settings.SetDatabasePathAsync(result.DatabasePath))
            {
                if (await LoadAsync())
                    StatusMessage = "Base de données changée. Données rechargées.";
            }
            else
            {
                StatusMessage = "Paramètres enregistrés.";
            }
        }
        catch (Exception ex)
        {
            _dialogs.ShowError("Paramètres", ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task AddDatabaseAsync()
    {
        var result = _navigation.ShowAddDatabase();
        if (result is null)
        {
            return;
        }

        try
        {
            var profile = await _settings.AddDatabaseAsync(result.Name, result.DatabasePath, result.Password);
            Databases.Add(profile);
            // The selection is set under suppression so that the switch runs once through the
            // awaited call below, not also from OnSelectedDatabaseChanged.
            _suppressDatabaseSwitch = true;
            SelectedDatabase = profile;
            _suppressDatabaseSwitch = false;
            await SwitchDatabaseAsync(profile);
        }
        catch (Exception ex)
        {
            _dialogs.ShowError("Nouvelle base de données", ex.Message);
        }
    }

    private async Task SwitchDatabaseAsync(DatabaseProfile target)
    {
        // Selecting the database that is already current does nothing, so no reload happens.
        if (target.Id == _settings.CurrentDatabase.Id)
        {
            return;
        }

        // Persister la production en cours avant de quitter la base courante.
        FlushState();
        // Kept so a failed load can switch the settings back.
        var previous = _settings.CurrentDatabase;
        try
        {
            await _settings.SwitchDatabaseAsync(target.Id);
            // LoadAsync catches its own errors and returns false. That case goes to the else
            // branch, while the catch handles exceptions from the settings switch.
            if (await LoadAsync())
                StatusMessage = $"Base « {target.Name} » chargée.";
            else
            {
                // Chargement en échec : les données affichées sont restées celles de la base précédente.
                await _settings.SwitchDatabaseAsync(previous.Id);
                RevertSelectedDatabase();
            }
        }
        catch (Exception ex)
        {
            _dialogs.ShowError("Changement de base", ex.Message);
            // Aligns the selection with whatever database the settings now report as current,
            // whether or not the switch went through.
            RevertSelectedDatabase();
        }
    }

    private void RevertSelectedDatabase()
    {
        _suppressDatabaseSwitch = true;
        SelectedDatabase = Databases.FirstOrDefault(d => d.Id == _settings.CurrentDatabase.Id);
        _suppressDatabaseSwitch = false;
    }

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportAsync()
    {
        // Checks run in order: validation errors always block. Insufficient stock blocks when the
        // setting is off and otherwise asks for confirmation. With 3 short items and the option
        // off, the first dialog appears and nothing is exported.
        if (Result.HasErrors) { _dialogs.ShowError("Export impossible", "Corrigez les erreurs de validation avant d'exporter vers SmartCom"); return; }
        if (Result.InsufficientStockCount > 0 && !_settings.ContinueIfStockInsufficient)
        {
            _dialogs.ShowError("Stock insuffisant", $"Stock insuffisant ({Result.InsufficientStockCount} articles). Export impossible tant que l'option « Continuer malgré un stock insuffisant » est désactivée.");
            return;
        }

        if (Result.InsufficientStockCount > 0 && !_dialogs.Confirm("Stock insuffisant", $"Stock insuffisant ({Result.InsufficientStockCount} articles). Voulez-vous procéder à l'export quand même ?"))
        {
            return;
        }
        // Disables export and the other busy-aware commands until the export ends.
        IsBusy = true;
        try
        {
            var files = await _export.ExportAsync(Result);
            StatusMessage = $"Export terminé : {files.Count} fichiers générés.";
            _dialogs.ShowInformation("Export", string.Join(Environment.NewLine, files));
            // After a successful export, entries are reset but the batch lines remain.
            Reset();
        }
        catch (Exception ex) { _dialogs.ShowError("Export", ex.Message); }
        finally { IsBusy = false; }
    }

    public async Task RefreshRecipesAsync()
    {
        try
        {
            // Called after the recipe manager closes. It re-reads recipes and reassigns each batch
            // line's recipe by code, case-insensitively.
            _allRecipes = await _recipes.GetAllAsync();
            _recipeByCode = _allRecipes.ToDictionary(r => r.ProductCode, StringComparer.OrdinalIgnoreCase);
            // Any Changed raised while lines receive their new recipe is ignored. A single
            // Recalculate follows, and a code with no recipe gets null.
            _suspendRecalculation = true;
            foreach (var line in Batch)
            {
                line.Recipe = _recipeByCode.GetValueOrDefault(line.Code);
            }
            _suspendRecalculation = false;
            Recalculate();
            StatusMessage = $"{_allRecipes.Count} fiches techniques rechargées.";
        }
        catch (Exception ex)
        {
            // Clears the flag in case the failure happened after it was set, so later
            // recalculations still run.
            _suspendRecalculation = false;
            _dialogs.ShowError("Fiches techniques", ex.Message);
        }
    }

    /// <summary>
    /// Results of the last successful load. They are passed to the calculator on every Recalculate
    /// and to the recipe manager.
    /// </summary>
    private IReadOnlyList<FinishedProduct> _allProducts = [];
    private IReadOnlyList<RawMaterial> _allMaterials = [];
    private IReadOnlyList<Recipe> _allRecipes = [];
    private Dictionary<string, Recipe> _recipeByCode = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MaterialLineViewModel> _materialsByCode = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Rebuilds the batch and material adjustments from the saved request and returns how many
    /// product lines came back. LoadAsync calls it with recalculation suspended, because assigning
    /// GlobalAdditionalCharges would otherwise recalculate.
    /// </summary>
    private int RestoreState()
    {
        var state = _state.Load();
        if (state is null)
        {
            return 0;
        }

        GlobalAdditionalCharges = state.GlobalAdditionalCharges;
        // Saved codes are matched case-insensitively against the freshly loaded products.
        var productsByCode = _allProducts.ToDictionary(p => p.Code, StringComparer.OrdinalIgnoreCase);
        var missing = new List<string>();
        var restored = 0;
        foreach (var order in state.Orders)
        {
            if (!productsByCode.TryGetValue(order.ProductCode, out var product))
            {
                missing.Add(order.ProductCode);
                continue;
            }
            // Values are set in the initializer before Changed is subscribed, so restoring a line
            // triggers no calculation.
            var line = new ProductLineViewModel(product, _recipeByCode.GetValueOrDefault(order.ProductCode))
            {
                Quantity = order.Quantity,
                AdditionalCharges = order.AdditionalCharges,
                MarginPercent = order.MarginPercent,
                VatPercent = order.VatPercent,
            };
            line.Changed += Recalculate;
            Batch.Add(line);
            restored++;
        }

        // Adjustments apply only to materials present in the current load. Unknown codes join the
        // missing list.
        foreach (var adjustment in state.Adjustments)
        {
            if (!_materialsByCode.TryGetValue(adjustment.MaterialCode, out var material))
            {
                missing.Add(adjustment.MaterialCode);
                continue;
            }
            material.ExtraConsumption = adjustment.ExtraConsumption;
            material.Waste = adjustment.Waste;
        }

        if (missing.Count > 0)
        {
            // Each missing code is listed once, with case-insensitive duplicates removed.
            _dialogs.ShowInformation("Production restaurée", "Ces codes ne sont plus dans la base et n'ont pas été restaurés :" + Environment.NewLine + string.Join(", ", missing.Distinct(StringComparer.OrdinalIgnoreCase)));
        }
        return restored;
    }

    /// <summary>
    /// Repeated calls keep only the newest request. For example, three recalculations 200 ms apart
    /// produce one save about one second after the third.
    /// </summary>
    private void ScheduleStateSave(ProductionRequest request)
    {
        _pendingState = request;
        _stateSaveTimer.Stop();
        _stateSaveTimer.Start();
    }

    /// <summary>
    /// Public so callers can write pending state immediately. The timer is stopped first so it
    /// cannot fire again. On failure _pendingState is kept, so the next flush retries.
    /// </summary>
    public void FlushState()
    {
        _stateSaveTimer.Stop();
        if (_pendingState is null)
        {
            return;
        }
        try
        {
            _state.Save(_pendingState);
            _pendingState = null;
        }
        catch (Exception ex)
        {
            StatusMessage = "Sauvegarde de la production impossible : " + ex.Message;
        }
    }

    [RelayCommand]
    public void Recalculate()
    {
        // Returns without scheduling a save while suspended. The caller must run Recalculate after
        // clearing the flag.
        if (_suspendRecalculation)
        {
            return;
        }
        var request = new ProductionRequest { GlobalAdditionalCharges = GlobalAdditionalCharges };
        request.Orders.AddRange(Batch.Select(b => b.ToOrderLine()));
        // Only materials with non-zero extra consumption or waste are sent as adjustments.
        request.Adjustments.AddRange(Materials.Where(m => m.ExtraConsumption != 0 || m.Waste != 0).Select(m => m.ToAdjustment()));
        var result = _calculator.Calculate(request, _allProducts, _allMaterials, _allRecipes);
        // Scheduled after Calculate, so a calculation that throws saves nothing.
        ScheduleStateSave(request);
        var producedByCode = result.Products.ToDictionary(p => p.ProductCode, StringComparer.OrdinalIgnoreCase);
        // A line whose code has no product result gets a null Result.
        foreach (var line in Batch) line.Result = producedByCode.GetValueOrDefault(line.Code);
        var materialsByCode = result.Materials.ToDictionary(m => m.MaterialCode, StringComparer.OrdinalIgnoreCase);
        foreach (var material in Materials) material.Result = materialsByCode.GetValueOrDefault(material.Code);
        Messages.Clear();
        foreach (var message in result.Messages) Messages.Add(message);
        // Assigned after lines and messages are updated, so the summary notifications see
        // consistent data.
        Result = result;
        // Quantities may have changed, which affects FilterMaterial.
        MaterialsView.Refresh();
    }
    /// <summary>
    /// A blank search shows all products. Otherwise the search is a case-insensitive substring
    /// match on code or designation, so "ab" matches code "XAB1".
    /// </summary>
    private bool FilterProduct(object item) => string.IsNullOrWhiteSpace(SearchText) || item is FinishedProduct p && (p.Code.Contains(SearchText, StringComparison.OrdinalIgnoreCase) || p.Designation.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// A material is shown when ShowAllMaterials is on, when it has quantity or adjustments, or
    /// when any batch recipe uses it.
    /// </summary>
    private bool FilterMaterial(object item) => item is MaterialLineViewModel material && (ShowAllMaterials || material.TotalQuantity != 0 || material.ExtraConsumption != 0 || material.Waste != 0 || IsUsedByBatch(material.Code));
    /// <summary>
    /// Lines without a recipe never count as using a material.
    /// </summary>
    private bool IsUsedByBatch(string materialCode) => Batch.Any(b => b.Recipe?.Lines.Any(l => string.Equals(l.MaterialCode, materialCode, StringComparison.OrdinalIgnoreCase)) == true);
    partial void OnSelectedDatabaseChanged(DatabaseProfile? value)
    {
        // Programmatic selections and clearing the selection do not switch databases.
        if (_suppressDatabaseSwitch || value is null)
        {
            return;
        }

        if (IsBusy)
        {
            // A switch requested while busy is refused by putting the selection back.
            RevertSelectedDatabase();
            return;
        }

        // Fire-and-forget is acceptable here because SwitchDatabaseAsync reports its own errors.
        _ = SwitchDatabaseAsync(value);
    }
    partial void OnSearchTextChanged(string? value) => AvailableProductsView.Refresh();
    partial void OnShowAllMaterialsChanged(bool value) => MaterialsView.Refresh();
    /// <summary>
    /// Recalculates on every change unless suspension is active.
    /// </summary>
    partial void OnGlobalAdditionalChargesChanged(decimal value) => Recalculate();
}
