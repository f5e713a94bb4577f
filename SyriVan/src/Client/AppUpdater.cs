/*
 * Checks for and downloads a newer client executable over HTTPS, then hands it to the installation
 * code. Check fetches a small JSON manifest, and Validate enforces its rules. Download
 * re-validates the manifest against the same server and streams the EXE into a temporary ".part"
 * file while hashing it. It then verifies the size, SHA-256 and embedded file version before
 * renaming the file to its final name. WaitForPrevious lets a freshly started process wait for the
 * one it replaces.
 */
using System.IO; using System.Net.Http; using System.Diagnostics; using System.Diagnostics.CodeAnalysis; using System.Security.Cryptography; using System.Text.Json; using System.Security.Authentication;
namespace SyriVan.Client;
// Portable payload data; the Windows-only apply/handoff path lives in **ProgramInstallation**.
internal static class AppUpdater
{ internal const long MaxDownload = 1024L * 1024L * 256; // 256 MiB safety ceiling
  public static Version Current => typeof(AppUpdater).Assembly.GetName().Version ?? new(2,8,18,0);
  public static Version Normalize(Version value) => new(value.Major,value.Minor,Math.Max(0,value.Build),Math.Max(0,value.Revision));
  public static Uri HttpsUrl(string? value)
  { if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? u) || u.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(u.UserInfo) || !string.IsNullOrEmpty(u.Fragment)) throw new IOException("Escribe una dirección HTTPS válida, sin usuario, contraseña ni fragmento.");
    return u; }
  /// <summary>
  /// Without a supplied handler, redirects are disabled and only TLS 1.2 is allowed, so the
  /// download cannot leave the checked host. A supplied handler is used as given.
  /// </summary>
  [SuppressMessage("Reliability","CA2000:Dispose objects before losing scope",Justification="Ownership is immediately transferred to HttpClient in both branches.")]
  static HttpClient Client(HttpMessageHandler? handler=null) { HttpMessageHandler h=handler ?? new HttpClientHandler {AllowAutoRedirect=false,SslProtocols=SslProtocols.Tls12}; return new(h) {Timeout=TimeSpan.FromMinutes(5)}; }
  public static Version Validate(UpdateManifest manifest, Uri source)
  { if (!Version.TryParse(manifest.Version,out Version? v) || v == null || v.Major<0) throw new IOException("La versión publicada no es válida.");
    // The download must share the manifest's host and port and end in ".exe". The size must be
    // between 1 KiB and 256 MiB, and the hash must be 64 hex characters.
    Uri d=HttpsUrl(manifest.DownloadUrl); if(d.Host!=source.Host||d.Port!=source.Port||!d.AbsolutePath.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))throw new IOException("La descarga debe ser un EXE por HTTPS del mismo servidor de actualizaciones."); if(manifest.Size<1024||manifest.Size>MaxDownload||manifest.Sha256==null||manifest.Sha256.Length!=64||!manifest.Sha256.All(Uri.IsHexDigit))throw new IOException("Falta el tamaño o la huella SHA-256 válida de la actualización."); if(manifest.Notes==null||manifest.Notes.Length>4000)throw new IOException("Las notas de versión no son válidas."); return Normalize(v); }
  /// <summary>
  /// A 20-second limit is linked to the caller's token, and the body is capped at 64 KiB while
  /// reading. The manifest is validated against the URL it came from before being returned.
  /// </summary>
  public static async Task<UpdateManifest> Check(string url,CancellationToken ct,HttpMessageHandler? handler=null)
  { Uri source=HttpsUrl(url); using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(20)); using HttpClient c=Client(handler); using HttpResponseMessage r=await c.GetAsync(source,HttpCompletionOption.ResponseHeadersRead,timeout.Token).ConfigureAwait(false); r.EnsureSuccessStatusCode(); using Stream s=await r.Content.ReadAsStreamAsync().ConfigureAwait(false); using MemoryStream ms=new(); byte[] b=new byte[8192]; int n; while((n=await s.ReadAsync(b,0,b.Length,timeout.Token).ConfigureAwait(false))>0){ if(ms.Length+n>65536)throw new IOException("El archivo de versiones es demasiado grande."); ms.Write(b,0,n);} UpdateManifest? m=JsonSerializer.Deserialize<UpdateManifest>(ms.ToArray(),new JsonSerializerOptions{PropertyNameCaseInsensitive=true}); if(m==null)throw new IOException("Archivo de versiones vacío."); Validate(m,source); return m; }
  /// <summary>
  /// Rejects any version not newer than the normalized running one. Each attempt writes to a unique
  /// GUID-named file, so concurrent or leftover downloads never collide.
  /// </summary>
  public static async Task<string> Download(UpdateManifest manifest,string sourceUrl,IProgress<int> progress,CancellationToken ct,HttpMessageHandler? handler=null)
  { Version version=Validate(manifest,HttpsUrl(sourceUrl)); if(version<=Normalize(Current))throw new IOException("La versión no es posterior a la instalada."); string updates=Path.Combine(IdentityStore.Root, "Updates"); Directory.CreateDirectory(updates); string target=Path.Combine(updates, "SyriVan-update-"+Guid.NewGuid().ToString("N")+".exe"); string part=target+".part";
    // A Content-Length that disagrees with the manifest fails before any bytes are read. When the
    // header is absent, the size is enforced during the read loop instead.
    try{using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromMinutes(5)); using HttpClient client=Client(handler); using(HttpResponseMessage response=await client.GetAsync(manifest.DownloadUrl,HttpCompletionOption.ResponseHeadersRead,timeout.Token).ConfigureAwait(false)){response.EnsureSuccessStatusCode(); long? contentLength=response.Content.Headers.ContentLength; if(contentLength.HasValue&&contentLength.Value!=manifest.Size)throw new IOException("El tamaño publicado no coincide con la descarga.");
    using Stream input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false); using FileStream output=new(part,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true); using SHA256 hash=SHA256.Create(); byte[] bytes=new byte[65536]; long total=0; int read,last=-1;
    // Progress is a whole percentage reported only when it changes, for example 1000 of 2000 bytes
    // gives 50.
    while((read=await input.ReadAsync(bytes,0,bytes.Length,timeout.Token).ConfigureAwait(false))>0){total+=read; if(total>manifest.Size)throw new IOException("La descarga excede el tamaño publicado."); hash.TransformBlock(bytes,0,read,bytes,0); await output.WriteAsync(bytes,0,read,timeout.Token).ConfigureAwait(false); int p=(int)(total*100/manifest.Size); if(p!=last){progress.Report(p);last=p;} }
    // BitConverter yields uppercase hex, hence the case-insensitive comparison. A short stream
    // fails here because total must equal Size exactly.
    hash.TransformFinalBlock(Array.Empty<byte>(),0,0); string actual=BitConverter.ToString(hash.Hash!).Replace("-",""); if(total!=manifest.Size||!string.Equals(actual,manifest.Sha256,StringComparison.OrdinalIgnoreCase))throw new IOException("La descarga está incompleta o su huella SHA-256 no coincide. No se ejecutará.");
    }
    // Runs after the response and file streams are disposed, so the file can be read for its
    // version resource.
    timeout.Token.ThrowIfCancellationRequested(); FileVersionInfo info=FileVersionInfo.GetVersionInfo(part); if(info.FileMajorPart!=version.Major||info.FileMinorPart!=version.Minor||info.FileBuildPart!=version.Build||info.FilePrivatePart!=version.Revision)throw new IOException("La versión del ejecutable no coincide con el anuncio.");
    // Only a fully verified file gets the final ".exe" name. On any failure both files are
    // removed, cleanup errors are ignored, and the original exception is rethrown.
    File.Move(part,target); return target; }catch{ try{if(File.Exists(part))File.Delete(part); if(File.Exists(target))File.Delete(target);}catch(IOException){}catch(UnauthorizedAccessException){} throw; } }
  public static void Launch(string file)
  { Installation.ProgramInstallation.LaunchUpdate(file); }
  /// <summary>
  /// Without the flag there is nothing to wait for. A malformed id returns false. A process that no
  /// longer exists counts as exited, and otherwise the wait lasts up to 30 seconds.
  /// </summary>
  public static bool WaitForPrevious(string[] args)
  { int index=Array.IndexOf(args,"--wait-for-exit"); if(index<0)return true; if(index+1>=args.Length||!int.TryParse(args[index+1],out int id)||id<=0)return false; try{using Process p=Process.GetProcessById(id); return p.WaitForExit(30000);}catch(ArgumentException){return true;}catch(System.ComponentModel.Win32Exception){return false;} }
}
