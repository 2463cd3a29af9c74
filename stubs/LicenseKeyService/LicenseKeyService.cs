// STAND-IN for the maker's licence check, which can't be had here. It refuses every key, so the
// program always runs unlicensed (demo mode: no live DMX, NDI or X32 output). Make no key for it.
namespace CueDirector.Services;

public static class LicenseKeyService
{
    /// <summary>True when the key unlocks live output. This stand-in has no key to check against.</summary>
    public static bool IsValidKey(string? key) => false;
}
