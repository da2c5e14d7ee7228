/*
 * Opens the application's modal dialogs and turns their outcome into return values. Each window is
 * owned by the active window, or else by the main window, and is shown with ShowDialog, so each
 * method returns only after its dialog closes.
 */
using System.Linq;
using System.Windows;

namespace Smart.Production.Wpf;

public sealed class NavigationService : INavigationService
{
    private readonly IRecipeRepository _recipes;
    private readonly IAccessControlService _access;
    private readonly IDialogService _dialogs;

    public NavigationService(
        IRecipeRepository recipes,
        IAccessControlService access,
        IDialogService dialogs)
    {
        _recipes = recipes;
        _access = access;
        _dialogs = dialogs;
    }

    public bool ShowRecipeManager(
        IReadOnlyList<FinishedProduct> products,
        IReadOnlyList<RawMaterial> materials)
    {
        // A new view model is built on each call from the injected services and the caller's
        // lists; its RecipesChanged flag is read once the dialog has closed.
        var viewModel = new RecipeManagerViewModel(
            _recipes,
            _access,
            _dialogs,
            products,
            materials);
        var window = new RecipeManagerWindow(viewModel)
        {
            Owner =
                Application.Current?.Windows
                    .OfType<Window>()
                    .FirstOrDefault(w => w.IsActive)
                ?? Application.Current?.MainWindow
        };

        window.ShowDialog();
        return viewModel.RecipesChanged;
    }

    public SettingsResult? ShowSettings(string databasePath, string exportFolder)
    {
        var window = new SettingsWindow(_dialogs, databasePath, exportFolder)
        {
            Owner =
                Application.Current?.Windows
                    .OfType<Window>()
                    .FirstOrDefault(w => w.IsActive)
                ?? Application.Current?.MainWindow
        };

        // Only a true dialog result returns the window's Result; cancelling or closing any other
        // way yields null.
        return window.ShowDialog() == true ? window.Result : null;
    }

    public AddDatabaseResult? ShowAddDatabase()
    {
        var window = new AddDatabaseWindow(_dialogs)
        {
            Owner =
                Application.Current?.Windows
                    .OfType<Window>()
                    .FirstOrDefault(w => w.IsActive)
                ?? Application.Current?.MainWindow
        };

        return window.ShowDialog() == true ? window.Result : null;
    }
}
