using System.Security.Cryptography;
using SyriVan.Compatibility;

namespace SyriVan.Installation;

/// <summary>Hashes and copies the client's files into the Program Files folder.</summary>
internal static class ExecutableInstaller
{
    /// <summary>SHA-256 of the file as uppercase hex.</summary>
    internal static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        return Compat.ToHex(sha.ComputeHash(stream));
    }

    internal static void Copy(string source, string target) => CopyPackage([new(source, target)]);

    /// <summary>
    /// Every file is first copied to a temporary file beside its target; only when all copies exist
    /// are the targets replaced, in list order, so the EXE (last) is replaced last and a failed
    /// copy leaves the installed files untouched.
    /// </summary>
    internal static void CopyPackage(List<KeyValuePair<string, string>> files)
    {
        var staged = new List<KeyValuePair<string, string>>();
        try
        {
            foreach (var file in files)
            {
                var target = Path.GetFullPath(file.Value);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                staged.Add(new(temporary, target));
                File.Copy(file.Key, temporary);
            }
            foreach (var file in staged) Compat.ReplaceFile(file.Key, file.Value);
        }
        finally
        {
            foreach (var file in staged)
                try { File.Delete(file.Key); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Refuses a folder that is, or lies under, a link or junction.</summary>
    internal static void RejectLinks(string directory)
    {
        for (var folder = new DirectoryInfo(Path.GetFullPath(directory)); folder != null; folder = folder.Parent)
            if (folder.Exists && (folder.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("La carpeta de instalación está en un enlace (" + folder.FullName + "); no se copiará nada allí.");
    }
}
