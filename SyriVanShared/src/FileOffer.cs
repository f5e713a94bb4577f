/*
 * Checks an offered file list before it is accepted and returns the sum of its entry sizes. The Id
 * must be 32 hex digits and there must be 1 to 10000 entries. Each name must be unique ignoring
 * case, and each '/'-separated segment must avoid Windows device names and forbidden characters.
 * Directories must have size 0. A second pass requires every parent folder to appear as a
 * directory entry.
 */
using SyriVan.Compatibility;
using System.Text.RegularExpressions;
namespace SyriVan.Shared;

public sealed record FileOffer(string Id, OfferedFile[] Entries)
{
    public long Validate()
    {
        if (Id.Length != 32 || !Id.All(Compat.IsAsciiHexDigit) || Entries.Length is < 1 or > 10000) throw new IOException("Selección inválida.");
        long total = 0;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in Entries)
        {
            if (String.IsNullOrWhiteSpace(entry.Name) || entry.Name.Length > 240 || !names.Add(entry.Name)) throw new IOException("Nombre duplicado o demasiado largo.");
            foreach (var part in entry.Name.Split('/'))
            {
                // The device-name check uses only the text before the first dot, uppercased, so
                // "con.txt" gives "CON" and "Com1.log" gives "COM1", and both are rejected.
                var reserved = part.Split('.')[0].ToUpperInvariant();
                if (part.Length == 0 || part is "." or ".." || part.EndsWith('.') || part.EndsWith(' ') || part.Any(c => c < 32 || "\\:*?\"<>|".Contains(c)) || reserved is "CON" or "PRN" or "AUX" or "NUL" || Regex.IsMatch(reserved, "^(COM|LPT)[0-9]$")) throw new IOException("Ruta no permitida.");
            }
            if (entry.Size < 0 || (entry.Directory && entry.Size != 0)) throw new IOException("Tamaño inválido.");
            // Sizes that sum past long.MaxValue are refused like any other invalid size.
            if (entry.Size > long.MaxValue - total) throw new IOException("Tamaño inválido.");
            total += entry.Size;
        }
        // Runs only after every name has passed the first loop, so a parent may appear later in
        // the list than its children.
        foreach (var entry in Entries)
        {
            var parent = entry.Name;
            while (parent.Contains('/'))
            {
                // For "a/b/c.txt" this checks "a/b" and then "a"; each must exist, ignoring case,
                // with Directory set.
                parent = parent[..parent.LastIndexOf('/')];
                if (!Entries.Any(x => x.Name.Equals(parent, StringComparison.OrdinalIgnoreCase) && x.Directory)) throw new IOException("Carpeta padre no declarada.");
            }
        }
        return total;
    }
}
