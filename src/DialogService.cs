/*
 * Shows the application's message boxes, password prompts and file or folder pickers, each
 * parented to the window chosen by Owner. Owner prefers the currently active window of the running
 * application and falls back to the main window. It returns null when there is no application, and
 * message boxes are then shown unparented. Prompts and pickers return null when the user cancels,
 * so callers treat null as "no choice made".
 */
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace Smart.Production.Wpf;

public sealed class DialogService : IDialogService
{
    public void ShowInformation(string title, string message)
    {
        Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public void ShowError(string title, string message)
    {
        Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    public bool Confirm(string title, string message)
    {
        var owner = Owner();
        // No is the default button, so pressing Enter does not confirm by accident; only an
        // explicit Yes returns true.
        var result = owner is null
            ? MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            : MessageBox.Show(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        return result == MessageBoxResult.Yes;
    }

    public string? PromptForPassword(string title, string message)
    {
        return Prompt(title, message, requireConfirmation: false);
    }

    public string? PromptForNewPassword(string title, string message)
    {
        return Prompt(title, message, requireConfirmation: true);
    }

    private static string? Prompt(string title, string message, bool requireConfirmation)
    {
        // The confirmation flag is passed to the window, and the entered password is read only
        // when the dialog reports success.
        var win = new PasswordPromptWindow(title, message, requireConfirmation)
        {
            Owner = Owner()
        };
        return win.ShowDialog() == true ? win.EnteredPassword : null;
    }

    public string? PickDatabaseFile(string? initialPath)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Sélectionner la base de données Access",
            Filter = "Bases Access (*.mdb;*.accdb)|*.mdb;*.accdb|Tous les fichiers (*.*)|*.*",
            CheckFileExists = true
        };
        // The initial path is split. Its folder seeds the dialog only if that folder exists, while
        // the file name is preset either way. For example, C:\data\prod.accdb opens in C:\data
        // with prod.accdb already filled in.
        if (!string.IsNullOrWhiteSpace(initialPath))
        {
            var directory = System.IO.Path.GetDirectoryName(initialPath);
            if (!string.IsNullOrEmpty(directory) && System.IO.Directory.Exists(directory))
            {
                dialog.InitialDirectory = directory;
            }
            dialog.FileName = System.IO.Path.GetFileName(initialPath);
        }
        return dialog.ShowDialog(Owner()) == true ? dialog.FileName : null;
    }

    public string? PickFolder(string? initialPath)
    {
        var dialog = new OpenFolderDialog { Title = "Sélectionner le dossier d'export" };
        // A folder that does not exist is ignored, so the dialog opens at its own default
        // location.
        if (!string.IsNullOrWhiteSpace(initialPath) && System.IO.Directory.Exists(initialPath))
        {
            dialog.InitialDirectory = initialPath;
        }
        return dialog.ShowDialog(Owner()) == true ? dialog.FolderName : null;
    }

    private static void Show(string message, string title, MessageBoxButton button, MessageBoxImage icon)
    {
        var owner = Owner();
        if (owner is null)
        {
            MessageBox.Show(message, title, button, icon);
        }
        else
        {
            MessageBox.Show(owner, message, title, button, icon);
        }
    }

    private static Window? Owner()
    {
        var app = Application.Current;
        if (app is null)
        {
            return null;
        }
        // The active window wins, so dialogs appear over whichever window the user is working in
        // rather than always over the main one.
        var active = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        return active ?? app.MainWindow;
    }
}
