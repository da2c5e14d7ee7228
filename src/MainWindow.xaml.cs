/*
 * Code-behind for the main window that forwards lifecycle and input events to a MainViewModel
 * found in DataContext: loading after the window loads, flushing state while it closes, and adding
 * the selected product on double-click.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace Smart.Production.Wpf;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (DataContext is MainViewModel viewModel)
        {
            // Runs before base.OnClosing, so state is flushed even if a Closing handler then
            // cancels the close.
            viewModel.FlushState();
        }

        base.OnClosing(e);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel)
        {
            await viewModel.LoadAsync();
        }
    }

    private void AvailableProducts_MouseDoubleClick(
        object sender,
        MouseButtonEventArgs e)
    {
        if (
            DataContext is MainViewModel viewModel
            && viewModel.AddSelectedProductCommand.CanExecute(null)
        )
        {
            viewModel.AddSelectedProductCommand.Execute(null);
        }
    }
}
