/*
 * Modal password prompt that checks the input before closing with a true dialog result. Callers
 * read EnteredPassword afterwards, and it is set only by a successful confirm. An optional second
 * box requires both entries to match.
 */
using System.Windows;

namespace Smart.Production.Wpf;

public partial class PasswordPromptWindow : Window
{
    private readonly bool _requireConfirmation;

    public PasswordPromptWindow(
        string title,
        string message,
        bool requireConfirmation = false)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        _requireConfirmation = requireConfirmation;

        // The confirmation controls are shown only in confirmation mode; otherwise OnConfirm never
        // compares against ConfirmInput.
        if (requireConfirmation)
        {
            ConfirmCaption.Visibility = Visibility.Visible;
            ConfirmInput.Visibility = Visibility.Visible;
        }

        Loaded += (_, _) => PasswordInput.Focus();
    }

    public string? EnteredPassword { get; private set; }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        string password = PasswordInput.Password;

        // An empty password is rejected, and the window stays open with the error shown.
        if (string.IsNullOrEmpty(password))
        {
            ShowError("Le mot de passe ne peut pas être vide.");
            return;
        }

        if (
            _requireConfirmation
            && password != ConfirmInput.Password
        )
        {
            ShowError("Les deux saisies ne correspondent pas.");
            return;
        }

        EnteredPassword = password;
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        EnteredPassword = null;
        DialogResult = false;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
        PasswordInput.Focus();
        PasswordInput.SelectAll();
    }
}
