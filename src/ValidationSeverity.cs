namespace Smart.Production.Wpf;

/// <summary>Gravité d'un problème de saisie.</summary>
public enum ValidationSeverity
{
    /// <summary>Information.</summary>
    Info,
    /// <summary>Avertissement.</summary>
    Warning,
    /// <summary>Erreur.</summary>
    Error
}
