/*
 * Hosts the recipe view model, starts loading once the window is shown, and asks for confirmation
 * on close when there are unsaved changes before detaching the view model.
 */
using System.ComponentModel;
using System.Windows;

namespace Smart.Production.Wpf;

public partial class RecipeManagerWindow : Window
{
    private readonly RecipeManagerViewModel _viewModel;

    public RecipeManagerWindow(RecipeManagerViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // LoadAsync handles its own exceptions and shows them in a dialog.
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (_viewModel.IsDirty)
        {
            // No is the default button, so pressing Enter keeps the window open.
            var decision = MessageBox.Show(this, "Des modifications n'ont pas été enregistrées. Fermer quand même ?", "Fiches techniques", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (decision != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
        }

        // Runs only when the close goes ahead; a cancelled close keeps the subscriptions.
        _viewModel.Detach();
        base.OnClosing(e);
    }
}
