namespace SyriVan.Client;
// PLACEHOLDER
public sealed class MainForm : Form
{
    public MainForm(bool tray) { }
    public void RequestConnectionWindow() { }
}
internal static class ClientUiChecks { public static int Run() => 1; }
