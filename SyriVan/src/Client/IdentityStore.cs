using System.Security.Cryptography;
using SyriVan.Shared;

namespace SyriVan.Client;

/// <summary>
/// The program's per-user data folder, protection of its files for the current user, and this
/// computer's 9-digit ID, made once and kept there.
/// </summary>
internal static class IdentityStore
{
    static readonly object gate = new();
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyriVan");
    public static byte[] Protect(byte[] data, bool encrypt) => encrypt
        ? ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser)
        : ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
    /// <summary>
    /// An older six-digit ID is carried over as its nine-digit form; anything else unreadable gets
    /// a new ID.
    /// </summary>
    public static string Id
    {
        get
        {
            lock (gate)
            {
                var file = Path.Combine(Root, "identity.dat");
                Directory.CreateDirectory(Root);
                string? stored = null;
                try { if (File.Exists(file)) stored = System.Text.Encoding.UTF8.GetString(Protect(File.ReadAllBytes(file), false)).Trim(); }
                catch (CryptographicException) { }
                var id = ClientIdentity.Migrate(stored ?? "");
                if (!ClientIdentity.ValidId(id)) id = ClientIdentity.NewId();
                if (id != stored) Save(file, id);
                return id;
            }
        }
    }
    static void Save(string file, string id)
    {
        File.WriteAllBytes(file + ".tmp", Protect(System.Text.Encoding.UTF8.GetBytes(id), true));
        SyriVan.Compatibility.Compat.ReplaceFile(file + ".tmp", file);
    }
}
