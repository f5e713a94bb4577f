namespace SyriVan.Installation;
// PLACEHOLDER: replaced by the installation work.
internal static class ExecutableInstaller
{
    internal static string Hash(string path) => throw new NotImplementedException();
    internal static void Copy(string source, string target) => throw new NotImplementedException();
    internal static void CopyPackage(List<KeyValuePair<string, string>> files) => throw new NotImplementedException();
    internal static void RejectLinks(string directory) => throw new NotImplementedException();
}
internal static class DesktopServiceInstall
{
    internal static bool Handle(string[] args) => false;
    internal static bool NeedsRepair => false;
    internal static bool StopForUpdate() => false;
    internal static void Enable() { }
}
internal static class DesktopServiceHost { internal static bool Handle(string[] args) => false; }
internal static class DesktopServiceChecks { internal static int Run() => 0; }
