/*
 * Startup first sets a French-based culture with custom number formatting. It then reads the
 * required appsettings.json next to the executable and turns relative paths into absolute ones
 * against that directory. It picks the active database profile, or creates a default one from the
 * Access section, and builds the service container. The shared option objects and the recipe and
 * state stores are registered as single instances, so later changes made by the settings service
 * reach every consumer. The main window is then shown with its view model as data context.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Smart.Production.Wpf;

public partial class App : Application
{
    private ServiceProvider? _services;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Keeps French conventions but uses a dot as the decimal separator and a space for
        // grouping, with "DA" after the amount; 1234.56 formats as "1 234.56 DA". Both the process
        // defaults and the current thread are set, so the UI thread and threads created later use
        // it.
        CultureInfo frenchInvariant = new("fr-FR");
        frenchInvariant.NumberFormat.NumberDecimalSeparator = ".";
        frenchInvariant.NumberFormat.CurrencyDecimalSeparator = ".";
        frenchInvariant.NumberFormat.CurrencySymbol = "DA";
        frenchInvariant.NumberFormat.CurrencyPositivePattern = 3; // 1 234.56 DA
        frenchInvariant.NumberFormat.NumberGroupSeparator = " ";
        frenchInvariant.NumberFormat.CurrencyGroupSeparator = " ";
        CultureInfo.DefaultThreadCurrentCulture = frenchInvariant;
        CultureInfo.DefaultThreadCurrentUICulture = frenchInvariant;
        Thread.CurrentThread.CurrentCulture = frenchInvariant;
        Thread.CurrentThread.CurrentUICulture = frenchInvariant;

        base.OnStartup(e);

        string baseDirectory = AppContext.BaseDirectory;
        // With optional set to false, a missing appsettings.json makes Build throw and startup
        // stops.
        IConfigurationRoot configurationRoot = new ConfigurationBuilder()
            .SetBasePath(baseDirectory)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: false)
            .Build();

        // Missing sections fall back to default-constructed options.
        AccessOptions configuredAccess = configurationRoot.GetSection("Access").Get<AccessOptions>() ?? new AccessOptions();
        ExportOptions configuredExport = configurationRoot.GetSection("Export").Get<ExportOptions>() ?? new ExportOptions();
        SecurityOptions configuredSecurity = configurationRoot.GetSection("Security").Get<SecurityOptions>() ?? new SecurityOptions();
        // The settings path is always absolute because the settings service writes to this exact
        // file.
        configuredSecurity.SettingsFilePath = Path.Combine(baseDirectory, "appsettings.json");

        // A relative folder such as the default "Exports" becomes a subfolder of the executable
        // directory.
        if (!Path.IsPathRooted(configuredExport.OutputFolder))
            configuredExport.OutputFolder = Path.Combine(baseDirectory, configuredExport.OutputFolder);

        string configuredRecipePath = configurationRoot["Recipes:FilePath"] ?? "recipes.json";
        if (!Path.IsPathRooted(configuredRecipePath))
            configuredRecipePath = Path.Combine(baseDirectory, configuredRecipePath);

        string configuredStatePath = configurationRoot["State:FilePath"] ?? "production-state.json";
        if (!Path.IsPathRooted(configuredStatePath))
            configuredStatePath = Path.Combine(baseDirectory, configuredStatePath);

        // Bases de données configurées : la dernière utilisée est rétablie.
        IConfigurationSection databasesSection = configurationRoot.GetSection("Databases");
        List<DatabaseProfile> configuredDatabases = databasesSection.GetSection("Profiles").Get<List<DatabaseProfile>>()
                                                    ?? [];
        string? configuredActiveId = databasesSection["ActiveId"];
        // False means the profiles were not read from the file and the default profile below
        // exists only in memory. The settings service then writes path changes to the Access
        // section instead.
        bool databasesPersisted = configuredDatabases.Count > 0;

        // With no stored profiles, a single default profile is built from the Access section and
        // the recipe and state paths resolved above.
        if (configuredDatabases.Count == 0)
        {
            DatabaseProfile defaultProfile = new()
            {
                Id = "default",
                Name = "Base par défaut",
                DatabasePath = configuredAccess.DatabasePath,
                Password = configuredAccess.Password,
                RecipesPath = configuredRecipePath,
                StatePath = configuredStatePath
            };
            configuredDatabases.Add(defaultProfile);
            configuredActiveId = defaultProfile.Id;
        }

        // An ActiveId that is absent or matches no profile falls back to the first profile, which
        // always exists at this point.
        DatabaseProfile active = configuredDatabases
            .FirstOrDefault(d => d.Id == configuredActiveId) ?? configuredDatabases[0];
        // The shared AccessOptions instance is overwritten with the active profile, so the catalog
        // repository opens the active database rather than the raw Access section.
        configuredAccess.DatabasePath = active.DatabasePath;
        configuredAccess.Password = active.Password;

        ServiceCollection services = new();
        // These stores are created here, not by factory, because the same instances go to both
        // their interface registrations and AppSettingsService, which repoints them with
        // SetFilePath when the database changes.
        JsonRecipeRepository recipeRepository = new(active.RecipesPath);
        JsonProductionStateStore stateStore = new(active.StatePath);
        services.AddSingleton(configuredAccess);
        services.AddSingleton(configuredExport);
        services.AddSingleton(configuredSecurity);
        // The catalog repository receives the same AccessOptions instance that the settings
        // service mutates.
        services.AddSingleton<ICatalogRepository>(_ => new DaoCatalogRepository(configuredAccess));
        services.AddSingleton<IRecipeRepository>(recipeRepository);
        services.AddSingleton<IProductionExportService>(_ => new CsvProductionExportService(configuredExport));
        services.AddSingleton<IProductionStateStore>(stateStore);
        services.AddSingleton<IDialogService, DialogService>();
        // active.Id is passed instead of configuredActiveId because the fallback above may have
        // chosen a different profile.
        services.AddSingleton<IAppSettingsService>(_ => new AppSettingsService(
            configuredAccess,
            configuredExport,
            configuredSecurity.SettingsFilePath,
            recipeRepository,
            stateStore,
            configuredDatabases,
            active.Id,
            databasesPersisted));
        services.AddSingleton<IAccessControlService, AccessControlService>();
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<ProductionCalculator>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<MainWindow>();
        _services = services.BuildServiceProvider();

        // The window and view model are singletons, so these calls return the container's only
        // instances.
        MainWindow window = _services.GetRequiredService<MainWindow>();
        window.DataContext = _services.GetRequiredService<MainViewModel>();
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing the container disposes the disposable singletons it created.
        _services?.Dispose();
        base.OnExit(e);
    }
}
