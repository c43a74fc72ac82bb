// STAND-IN. The maker's licence library (CalviRa.Licensing) cannot be had here. This replacement
// holds only what src/Services/License.cs and src/Pages/LicensePage.cs use, and it refuses every
// key, always: it has no way to verify the maker's signature, so no key, setting, date or test can
// make a copy PRO through it.
using System.Diagnostics.CodeAnalysis;

namespace CalviRa.Licensing;

/// <summary>The products a key can be issued for.</summary>
public enum LicenseProduct { PartitionManager }

/// <summary>What a valid key grants. Never produced by this stand-in.</summary>
public sealed class LicenseInfo
{
    public int Tier { get; init; }
    public DateOnly? Expires { get; init; }
    public int MaxDevices { get; init; }
}

public static class LicenseCodec
{
    const string Prefix = "DALNENIX-";

    /// <summary>
    /// Always false. The reason given is worked out from the key, so the License page can still say
    /// what is wrong with it.
    /// </summary>
    public static bool TryValidate(string key, LicenseProduct product, [NotNullWhen(true)] out LicenseInfo? info, out string error)
    {
        info = null;
        key = (key ?? "").Trim();
        error = key.Length == 0 ? "Enter a licence key."
            : !key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) ? "This is not a licence key. Keys start with " + Prefix
            : "The key's signature cannot be verified, so it was not accepted.";
        return false;
    }
}
