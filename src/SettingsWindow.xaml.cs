/*
 * Dialog that edits the database path and export folder: browse buttons fill the text boxes
 * through the dialog service, saving trims both values and requires each to be nonempty, and only
 * a successful save sets Result and closes with a true dialog result.
 */
using System.Windows;

namespace Smart.Production.Wpf;

public partial class SettingsWindow : Window
{
    private readonly IDialogService _dialogs;

    public SettingsWindow(IDialogService dialogs, string databasePath, string exportFolder)
    {
        InitializeComponent();
        _dialogs = dialogs;
        DatabaseInput.Text = databasePath;
        ExportInput.Text = exportFolder;

        Loaded += (_, _) => DatabaseInput.Focus();
    }

    public SettingsResult? Result { get; private set; }

    private void OnBrowseDatabase(object sender, RoutedEventArgs e)
    {
        var path = _dialogs.PickDatabaseFile(DatabaseInput.Text);
        // A null path means the picker was cancelled, so the typed text is kept.
        if (path != null) DatabaseInput.Text = path;
    }

    private void OnBrowseExport(object sender, RoutedEventArgs e)
    {
        var path = _dialogs.PickFolder(ExportInput.Text);
        if (path != null) ExportInput.Text = path;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var db = DatabaseInput.Text?.Trim() ?? string.Empty;
        var export = ExportInput.Text?.Trim() ?? string.Empty;

        // Errors are shown inline and the window stays open; the database check runs first, so
        // only one message appears at a time.
        if (db.Length == 0)
        {
            ShowError("Sélectionnez un fichier de base de données.");
            return;
        }
        if (export.Length == 0)
        {
            ShowError("Sélectionnez un dossier d'export.");
            return;
        }

        Result = new SettingsResult(db, export);
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Result = null;
        DialogResult = false;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
