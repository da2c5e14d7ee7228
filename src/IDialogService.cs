namespace Smart.Production.Wpf;

public interface IDialogService
{
    void ShowInformation(string title, string message);
    void ShowError(string title, string message);
    /// <summary>
    /// Unlike the prompts and pickers below, it reports refusal as false instead of null.
    /// </summary>
    bool Confirm(string title, string message);

    /// <summary>Demande un mot de passe. Retourne null si l'utilisateur annule.</summary>
    string? PromptForPassword(string title, string message);

    /// <summary>Demande un nouveau mot de passe.</summary>
    string? PromptForNewPassword(string title, string message);

    /// <summary>Sélection d'un fichier de base de données ; retourne null si annulé.</summary>
    string? PickDatabaseFile(string? initialPath);

    /// <summary>Sélection d'un dossier ; retourne null si annulé.</summary>
    string? PickFolder(string? initialPath);
}
