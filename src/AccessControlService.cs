/*
 * Gates editing of technical sheets behind a password and keeps an in-memory unlocked state.
 * EnsureUnlocked prompts through the dialog service only while locked, checks the entry with
 * Verify, and raises UnlockedChanged on each transition, as Lock does. Verify and
 * ChangePasswordAsync both go through ComputeHash and share the same SecurityOptions instance. A
 * new salt and hash take effect in memory at once and are also written to the settings file's
 * Security section when that file exists.
 */
namespace Smart.Production.Wpf;

using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;

public sealed class AccessControlService : IAccessControlService
{
    private readonly SecurityOptions _options;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Starts false; only EnsureUnlocked sets it and only Lock clears it.
    /// </summary>
    private bool _isUnlocked;

    public AccessControlService(SecurityOptions options, IDialogService dialogs)
    {
        _options = options;
        _dialogs = dialogs;
    }

    public bool IsUnlocked => _isUnlocked;

    public event Action? UnlockedChanged;

    public bool EnsureUnlocked()
    {
        if (_isUnlocked)
            return true;

        var password = _dialogs.PromptForPassword(
            "Gestion des fiches techniques",
            "Saisissez le mot de passe pour modifier les fiches techniques.");
        // A null result means the prompt was cancelled, so no error is shown.
        if (password == null)
            return false;

        if (!Verify(password))
        {
            _dialogs.ShowError("Accès refusé", "Mot de passe incorrect.");
            return false;
        }

        _isUnlocked = true;
        // Raised only on a real locked-to-unlocked change, since the early return above skips it
        // when already unlocked.
        UnlockedChanged?.Invoke();
        return true;
    }

    public void Lock()
    {
        if (!_isUnlocked)
            return;

        _isUnlocked = false;
        UnlockedChanged?.Invoke();
    }

    public bool Verify(string password)
    {
        // Empty input is rejected before the costly PBKDF2 derivation runs.
        if (string.IsNullOrEmpty(password))
            return false;

        var hash = ComputeHash(_options.Salt, password);
        // Compares the Base64 texts as UTF-8 bytes in constant time; differing lengths simply
        // yield false.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(hash),
            Encoding.UTF8.GetBytes(_options.PasswordHash ?? string.Empty));
    }

    public async Task ChangePasswordAsync(string newPassword, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(newPassword))
            throw new ArgumentException("Le mot de passe ne peut pas être vide.", nameof(newPassword));

        // Un sel aléatoire propre à chaque mot de passe.
        var salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        var hash = ComputeHash(salt, newPassword);

        // With no path set or no file on disk, the new password lasts only until the process ends.
        if (!string.IsNullOrEmpty(_options.SettingsFilePath) && File.Exists(_options.SettingsFilePath))
        {
            var root = JsonNode.Parse(await File.ReadAllTextAsync(_options.SettingsFilePath, ct)) as JsonObject
                ?? throw new InvalidDataException("appsettings.json est illisible.");

            // Creates the Security object when it is absent or not an object, leaving the rest of
            // the JSON as read.
            if (root["Security"] is not JsonObject security)
            {
                security = new JsonObject();
                root["Security"] = security;
            }

            security["Salt"] = salt;
            security["PasswordHash"] = hash;

            var json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(_options.SettingsFilePath, json, ct);
        }

        // Updated after the file write, so a failed write leaves the previous password active.
        _options.Salt = salt;
        _options.PasswordHash = hash;
    }

    /// <summary>Dérivation lente PBKDF2-SHA256 (600 000 itérations), pour rendre coûteux le cassage du hachage stocké.</summary>
    public static string ComputeHash(string salt, string password)
        => Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, Encoding.UTF8.GetBytes(salt), 600_000, HashAlgorithmName.SHA256, 32));
}
