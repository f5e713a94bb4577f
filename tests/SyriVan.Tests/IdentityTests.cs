using SyriVan.Client;

namespace SyriVan.Tests;

public class IdentityTests
{
    [Fact]
    public void IdentityStoreProtectsAndKeepsTheId()
    {
        var secret = new byte[] { 1, 2, 3, 250 };
        var sealedBytes = IdentityStore.Protect(secret, true);
        Assert.NotEqual(secret, sealedBytes);
        Assert.Equal(secret, IdentityStore.Protect(sealedBytes, false));
        var id = IdentityStore.Id;
        Assert.True(ClientIdentity.ValidId(id));
        Assert.Equal(id, IdentityStore.Id);
    }
}
