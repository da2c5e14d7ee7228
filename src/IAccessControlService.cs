namespace Smart.Production.Wpf;

/// <summary>
/// Contrôle d'accès par mot de passe.
/// </summary>
public interface IAccessControlService
{
    bool IsUnlocked { get; }
    /// <summary>
    /// Handlers receive no arguments, so they must read IsUnlocked to learn the new state.
    /// </summary>
    event Action UnlockedChanged;

    /// <summary>
    /// Demande le mot de passe si nécessaire. Retourne <c>true</c> si la session est (ou passe)
    /// déverrouillée pour les actions sensibles.
    /// </summary>
    bool EnsureUnlocked();

    void Lock();

    /// <summary>Vrai si le mot de passe correspond à celui stocké en paramètres.</summary>
    bool Verify(string? password);

    /// <summary>Change le mot de passe et le persiste.</summary>
    Task ChangePasswordAsync(string newPassword, CancellationToken ct = default);
}
