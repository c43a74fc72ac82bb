using System.IO;
using System.Text.Json;
using CalviRa.Licensing;

namespace CalviRa.Services;

/// <summary>
/// Whether this copy is licensed, and at which tier.
///
/// The entitlement is the signed license (see <see cref="LicenseCodec"/>), checked on this machine. The
/// stored key is validated again on every load, so an edited store grants nothing.
/// </summary>
public static class License
{
    public enum Tier { Free, Pro, Technician }

    static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "CalviRa", "Partition Manager", "license.json");

    static State _state = new();

    public static Tier Current { get; private set; } = Tier.Free;
    /// <summary>The decoded, signature-checked entitlement, or null on the Free build.</summary>
    public static LicenseInfo? Info { get; private set; }

    public static bool IsPro => Current != Tier.Free;
    public static event Action? Changed;
    public static string TierName => Current switch
    {
        Tier.Pro => "PRO",
        Tier.Technician => "TECHNICIAN",
        _ => "FREE",
    };

    /// <summary>The stored key with all but its last five characters hidden, so a working key is not
    /// shown on screen.</summary>
    public static string? MaskedKey
    {
        get
        {
            var k = _state.Key;
            // Keys of five characters or fewer yield null, because showing their last five
            // characters would show the whole key.
            if (k is null || k.Length <= 5) return null;
            return "DALNENIX-•••••-" + k[^5..];
        }
    }

    /// <summary>The store page this app is sold under.</summary>
    public const string BuyUrl = "https://shop.example/partition-manager/#pricing";
    /// <summary>The shop's sign-in and management page.</summary>
    public const string AccountUrl = "https://shop.example/my-account/";

    public static void Load()
    {
        try
        {
            if (File.Exists(StatePath))
                _state = JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) ?? new State();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _state = new State();
        }
        // Evaluate runs even when the store is missing or corrupt, which leaves the tier at Free.
        Evaluate();
    }

    static void Evaluate()
    {
        if (_state.Key is string key
            && LicenseCodec.TryValidate(key, LicenseProduct.PartitionManager, out var info, out _))
        {
            Info = info;
            // Any tier value of 2 or more maps to Technician, and anything below 2 maps to Pro.
            Current = info.Tier >= 2 ? Tier.Technician : Tier.Pro;
        }
        else
        {
            Info = null;
            Current = Tier.Free;
        }
    }

    /// <summary>Activates the app: the key must validate before it is stored, and one that does not is
    /// refused with the reason.</summary>
    public static void Activate(string key)
    {
        if (!LicenseCodec.TryValidate(key, LicenseProduct.PartitionManager, out _, out var error))
            throw new ArgumentException(error);
        // The key is validated as typed, but stored trimmed and upper-cased. Every later load
        // validates that normalized form again.
        _state.Key = key.Trim().ToUpperInvariant();
        _state.ActivatedUtc = DateTime.UtcNow;
        Save();
        Evaluate();
        Changed?.Invoke();
    }

    public static void Deactivate()
    {
        // Replacing the whole state clears both the key and the activation time before saving.
        _state = new State();
        Save();
        Evaluate();
        Changed?.Invoke();
    }

    static void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        // Writing to a temporary file and moving it over the old one means a failed write never
        // leaves a half-written license.json.
        var tmp = StatePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_state));
        File.Move(tmp, StatePath, overwrite: true);
    }

    sealed class State
    {
        public string? Key { get; set; }
        public DateTime? ActivatedUtc { get; set; }
    }
}
