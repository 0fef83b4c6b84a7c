using System.IO;
using System.Reflection;

namespace SyroNor;

/// <summary>
/// Assets embedded in SyroNor.dll (sounds, models, art), found by their file name.
/// </summary>
public static class ModAssets
{
    static readonly Assembly Self = typeof(ModAssets).Assembly;

    /// <summary>A stream of the embedded asset, or null when there is none.</summary>
    public static Stream Open(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (var res in Self.GetManifestResourceNames())
            if (res == name || res.EndsWith("." + name, System.StringComparison.OrdinalIgnoreCase))
                return Self.GetManifestResourceStream(res);
        return null;
    }

    public static byte[] ReadAll(Stream s)
    {
        if (s == null) return null;
        using var copy = new MemoryStream();
        s.CopyTo(copy);
        return copy.ToArray();
    }
}
