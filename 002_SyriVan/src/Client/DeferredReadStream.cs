using System.Runtime.InteropServices.ComTypes;
namespace SyriVan.Client;
// PLACEHOLDER: replaced by the clipboard work.
public sealed partial class DeferredReadStream
{
    public void Read(byte[] buffer, int count, nint read) => throw new NotImplementedException();
    public void Seek(long offset, int origin, nint newPosition) => throw new NotImplementedException();
    public void CopyTo(IStream target, long count, nint read, nint written) => throw new NotImplementedException();
}
