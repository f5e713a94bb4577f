using System.IO;
using System.Reflection;
using System.Text.Json;
using SyriVan.Shared;

namespace SyriVan.Client;

/// <summary>
/// Reads the small brand profile linked into the client EXE as an embedded resource.
/// </summary>
internal static class ClientProfile
{ public static RelayProfile Load()
  { using Stream resource=typeof(ClientProfile).Assembly.GetManifestResourceStream("RelayProfile") ?? throw new IOException("Falta el perfil interno. Vuelve a publicar el cliente completo.");
    // A null result means the resource held JSON null; the profile is validated before any caller
    // sees it.
    var p=JsonSerializer.Deserialize<RelayProfile>(resource); if(p==null)throw new IOException("El perfil interno está vacío."); p.Validate(); return p; }
}
