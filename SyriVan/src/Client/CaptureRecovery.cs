using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SyriVan.Client;

/// <summary>
/// Desktop capture can become temporarily unavailable at a workstation logon screen or UAC
/// prompt. Recover the one capture instance in-process; callers must continue sending so the
/// last successful frame remains visible on the viewer.
/// </summary>
internal sealed class CaptureRecovery
{ public Exception? LastError { get; private set; }

  // Only OS capture failures may be retried in-process. Programming errors must still crash and
  // be delivered to Windows Error Reporting rather than hidden by an invisible reset loop.
  public bool Try(Action capture, Action reset)
  { try { capture(); LastError = null; return true; }
    catch (Exception error) when (error is Win32Exception or ExternalException or CaptureUnavailableException)
    { LastError = error; reset(); return false; } }
}

/// <summary>
/// Thrown when the desktop cannot be captured, so CaptureRecovery treats it as retryable alongside
/// Win32 and external errors.
/// </summary>
internal sealed class CaptureUnavailableException : Exception
{ public CaptureUnavailableException(string? message = null)
        : base(message ?? "El escritorio no está disponible para capturar. Esperando a Windows…") { }
}
