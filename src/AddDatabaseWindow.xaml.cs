/*
 * Modal dialog that collects a name, a database file path and a password for a new database
 * profile. The browse button fills the path through the injected dialog service. Saving validates
 * the trimmed name and path, then exposes them with the password through Result and closes with a
 * true dialog result.
 */
using System.Windows;

namespace Smart.Production.Wpf;

/// <summary>Dialogue d'ajout d'une base de données.</summary>
public partial class AddDatabaseWindow : Window
{
    private readonly IDialogService _dialogs;

    public AddDatabaseWindow(IDialogService dialogs)
    {
        InitializeComponent();
        _dialogs = dialogs;
        Loaded += (_, _) => NameInput.Focus();
    }

    /// <summary>Valeurs saisies, disponibles uniquement après validation.</summary>
    public AddDatabaseResult? Result { get; private set; }

    private void OnBrowseDatabase(object sender, RoutedEventArgs e)
    {
        // The current text is passed as the starting point, and a null result leaves the field
        // unchanged.
        string? selected = _dialogs.PickDatabaseFile(DatabaseInput.Text);
        if (selected is not null)
            DatabaseInput.Text = selected;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Trimming makes whitespace-only input fail the empty checks below, while the password is
        // kept exactly as typed.
        string name = NameInput.Text?.Trim() ?? string.Empty;
        string databasePath = DatabaseInput.Text?.Trim() ?? string.Empty;

        if (name.Length == 0)
        {
            ShowError("Donnez un nom à cette base.");
            return;
        }

        if (databasePath.Length == 0)
        {
            ShowError("Sélectionnez un fichier de base de données.");
            return;
        }

        Result = new AddDatabaseResult(name, databasePath, PasswordInput.Password);
        // Setting DialogResult closes a window opened with ShowDialog, so Result is only set when
        // the caller sees true.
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
