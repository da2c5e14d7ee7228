namespace Smart.Production.Wpf;

public sealed class SecurityOptions
{
    /// <summary>
    /// Default salt for the shipped hash; a password change writes a per-password salt instead, as
    /// the access test checks.
    /// </summary>
    public string Salt { get; set; } = "SELDEBEX-PRODUCTION";

    // PBKDF2-SHA256(mot de passe, Salt, 600 000 itérations), encodé en Base64.
    // Modifiable via le changement de mot de passe (réecriture de appsettings.json).
    public string PasswordHash { get; set; } = "gFnW3CaPXUTMY0SyukmTub17aJzAbANToc69g31XbRV=";

    /// <summary>Chemin de appsettings.json, renseigné au démarrage pour permettre le changement de mot de passe en direct.</summary>
    public string SettingsFilePath { get; set; } = string.Empty;
}
