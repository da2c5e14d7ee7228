using System.IO;
using System.Runtime.InteropServices;

namespace Smart.Production.Wpf;

/// <summary>
/// Lit le catalogue (matières premières et produits finis) dans la base Access
/// via le moteur DAO/Jet 4.0, qui n'existe qu'en 32 bits.
/// </summary>
public sealed class DaoCatalogRepository : ICatalogRepository
{
    private const string DbEngineProgId = "DAO.DBEngine.36";
    /// <summary>
    /// 0x80040154 - REGDB_E_CLASSNOTREG : classe non enregistrée.
    /// Typiquement un moteur DAO 32 bits sollicité depuis un processus 64 bits.
    /// </summary>
    private const int RegDbEClassNotReg = unchecked((int)0x80040154);

    
    /// <summary>
    /// DAO/Jet ne gère pas le multithreading : toutes les opérations COM passent
    /// par ce sémaphore, l'appel reste asynchrone côté UI.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private readonly AccessOptions _options;

    public DaoCatalogRepository(AccessOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// The path and the file are checked first, so the common errors give clear messages without
    /// starting COM.
    /// </summary>
    public async Task TestConnectionAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_options.DatabasePath))
            throw new InvalidOperationException(
                "Le chemin de la base Access n'est pas configuré (appsettings.json > Access:DatabasePath).");

        if (!File.Exists(_options.DatabasePath))
            throw new FileNotFoundException("Base Access introuvable : " + _options.DatabasePath);
        
        // Ouverture minimale : moteur puis base, sans requête
        await RunOnDaoAsync(() => 
        {
            // Released in the finally even when opening throws, in reverse order of creation.
            object? engine = null, database = null;
            try
            {
                engine = CreateDbEngine();
                database = OpenDatabase(engine);
                return true;
            } 
            finally
            {
                ReleaseComObject(database);
                ReleaseComObject(engine);
            }
        }, ct);
    }
    
    public Task<IReadOnlyList<RawMaterial>> GetRawMaterialsAsync(CancellationToken ct = default)
     => QueryAsync(_options.RawMaterialQuery, Map<RawMaterial>, ct);
     
    public Task< IReadOnlyList<FinishedProduct>> GetFinishedProductsAsync(CancellationToken ct = default)
     => QueryAsync(_options.FinishedProductQuery, Map<FinishedProduct>, ct);
     
     /// <summary>
     /// Each query opens its own engine and database, so a change to AccessOptions takes effect on
     /// the next call.
     /// </summary>
     private Task<IReadOnlyList<T>> QueryAsync<T>(
          string source,
          Func<object, T> map,
          CancellationToken ct) where T : class => RunOnDaoAsync<IReadOnlyList<T>>(() => 
          {
               var result = new List<T>();
               dynamic? engine = null, database = null, recordset = null;
               try
               {
                    engine = CreateDbEngine();
                    database = OpenDatabase(engine);
                    // 8 = dbOpenForwardOnly : lecture seule, parcours en avant uniquement.
                    // Un nom Access ne peut pas contenir "]" : on le retire pour ne pas sortir des crochets.
                    var safeSource = source?.Replace("]", string.Empty);
                    recordset = database.OpenRecordset($"SELECT * FROM [{safeSource}]", 8);

                    while (!recordset.EOF)
                    {
                        // Checked on every row, so a long read stops between records. The finally
                        // block still releases the COM objects.
                        ct.ThrowIfCancellationRequested();
                        var item = map(recordset);
                        // Rows with an empty code are skipped.
                        if (item is not null)
                            result.Add(item);
                        recordset.MoveNext();
                    }

                    return result;
               } 
               finally
               {
                    // Libére dans l'ordre : Recordset puis Database puis Engine
                    ReleaseComObject(recordset);
                    ReleaseComObject(database);
                    ReleaseComObject(engine);
               }                  
          }, ct);
          
    //------ Utilitaires prives -----------------------------
    private static object CreateDbEngine()
    {
        // Échoue explicitement si le ProgID n'est pas enregistré plutôt que
        // de planter de façon peu explicite.
        var type = Type.GetTypeFromProgID(DbEngineProgId)
            ?? throw new InvalidOperationException(
                $"Le moteur DAO/Jet 4.0 ({DbEngineProgId}) -- (dao360.dll) " +
                "n'est pas enregistré sur ce poste. ");
        
        // The returned COM object must be released with ReleaseComObject.
        return Activator.CreateInstance(type)!;
    }
    
    private dynamic OpenDatabase(dynamic engine)
    {
        // A ;PWD= suffix is added only when a password is set.
        var security = string.IsNullOrEmpty(_options.Password) ? string.Empty : $";PWD={_options.Password}";
        // Ouverture non exclusive et en lecture seule
        return engine.OpenDatabase(
            _options.DatabasePath,
            false,
            true,
            security);
    }
    
    /// <summary>Projette l'enregistrement courant en article ; null si le code est vide.</summary>
    private static T? Map<T>(dynamic rs) where T : class
    {
        var code = GetString(rs, "Code");
        if (string.IsNullOrWhiteSpace(code)) return null;
        
        string? reference = GetString(rs, "Ref");
        string designation = GetString(rs, "Designation") ?? string.Empty;
        decimal unitPrice = GetDecimal(rs, "PMP");
        decimal stock = GetDecimal(rs, "Qte");
        // The cast truncates toward zero, and a missing column gives 0. A value outside the int
        // range throws OverflowException.
        var productKey = (int)GetDecimal(rs, "ProdKey");

        // Any T other than RawMaterial receives a FinishedProduct, so the cast below only holds
        // for these two types.
        object item = typeof(T) == typeof(RawMaterial)
            ? new RawMaterial { Code = code, Reference = reference, Designation = designation, UnitPrice = unitPrice, Stock = stock, ProductKey = productKey }
            : new FinishedProduct { Code = code, Reference = reference, Designation = designation, UnitPrice = unitPrice, Stock = stock, ProductKey = productKey };

        return (T)item;
    }
    
    // ========== Lecture tolérante des colonnes ==========
    private static string? GetString(dynamic rs, string column)
        => GetFieldValue(rs, column)?.ToString()?.Trim();

    /// <summary>
    /// Missing, null or unparseable values become 0 instead of failing the row. TryParse uses the
    /// thread culture, which App sets to a dot decimal separator.
    /// </summary>
    private static decimal GetDecimal(dynamic rs, string column)
        => GetFieldValue(rs, column) switch
        {
            null => 0m,
            decimal number => number,
            double number => (decimal)number,
            float number => (decimal)number,
            int number => number,
            long number => number,
            short number => number,
            byte number => number,
            var value => decimal.TryParse(value.ToString(), out decimal result)
                ? result
                : 0m
        };

    /// <summary>Récupère la valeur brute d'un champ — null si absent ou DBNull</summary>
    private static object? GetFieldValue(dynamic rs, string column)
    {
        // Columns are matched by name, ignoring case, by scanning every field. A missing column
        // returns null instead of throwing.
        dynamic fields = rs.Fields;
        var count = (int)fields.Count;
        for (var i = 0; i < count; i++)
        {
            dynamic field = fields[i];
            if (string.Equals((string)field.Name, column, StringComparison.OrdinalIgnoreCase))
            {
                object? value = field.Value;   // DAO retourne DBNull pour SQL NULL
                return value is DBNull ? null : value;
            }
        }
        return null;
    }
    
    /// <summary>
    /// Exécute le travail DAO hors du thread UI, un appel à la fois, et traduit
    /// les COMException en messages lisibles.
    /// </summary>
    private static Task<T> RunOnDaoAsync<T>(Func<T> work, CancellationToken ct)
     => Task.Run(() => 
     {
         // Waiting on a pool thread keeps the UI responsive. The wait is outside the try, so a
         // cancelled wait never releases a slot it did not take.
         Gate.Wait(ct);
         try
         {
             return work();
         }
         catch (COMException ex) when (ex.HResult == RegDbEClassNotReg)
         {
             throw new InvalidOperationException(
                 "Le moteur DAO/Jet 4.0 (dao360.dll) n'est pas enregistré pour la même " +
                 "architecture (32/64 bits) que SmartProduction. DAO/Jet 4.0 n'existe qu'en 32 bits",
                 ex);
         }
         catch (COMException ex)
         {
             throw new InvalidOperationException(
                 $"Erreur DAO/Jet lors de l'accès à la base Access : {ex.Message}", ex);
         }
         finally
         {
             Gate.Release();
         }
     }, ct);
     
     /// <summary>
     /// Libère un objet COM DAO de manière déterministe via <c>FinalReleaseComObject</c>.
     /// </summary>
     private static void ReleaseComObject(object? comObject)
     {
        // FinalReleaseComObject drops every reference at once, so the object must not be used
        // afterwards. Null and non-COM values are ignored.
        if (comObject is not null && Marshal.IsComObject(comObject))
            Marshal.FinalReleaseComObject(comObject);
     }
}
