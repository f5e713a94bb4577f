namespace SyriVan.Tests;

public class TransferTests
{
    static FileOffer Offer(params OfferedFile[] entries) => new(new string('a', 32), entries);
    static OfferedFile F(string name, long size = 1, bool directory = false) => new(name, size, directory);

    [Fact]
    public void FileOfferRules()
    {
        // 12 is the sum of the file sizes, 5 + 7. Dir, dir and DIR name the same folder, so
        // parents match case-insensitively.
        Assert.Equal(12, Offer(F("Dir", 0, true), F("dir/Sub", 0, true), F("DIR/sub/a.txt", 5), F("b", 7)).Validate());
        // Refused: a bad offer ID, an empty offer, case-only duplicates, a name over 240, a blank
        // name, a negative size, a sized directory, a missing or file parent, and Windows-invalid
        // or reserved names.
        Assert.All(new[]
        {
            new FileOffer("abc", [F("a")]), new FileOffer(new string('g', 32), [F("a")]), Offer(), Offer(F("a"), F("A")),
            Offer(F(new string('x', 241))), Offer(F(" ")), Offer(F("a", -1)), Offer(F("d", 1, true)), Offer(F("x/y")), Offer(F("x", 0), F("x/y")),
        }.Concat(new[] { "..", "a.", "a ", "a:b", "a\\b", "a\tb", "nul.txt", "Com1", "lpt9.log" }.Select(name => Offer(F(name)))),
            offer => Assert.Throws<IOException>(() => offer.Validate()));
    }

    [Fact]
    public async Task FetchingADirectoryEntryFails()
    {
        using var wire = new Wire(new MemoryStream());
        using var files = new DeferredFiles(wire, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), _ => { }, default);
        // Index 0 is the directory entry, which cannot be fetched.
        var failure = await Assert.ThrowsAsync<IOException>(() => files.Fetch(Offer(F("carpeta", 0, true), F("carpeta/datos.bin", 5)), 0));
        Assert.Equal("Archivo inválido.", failure.Message);
    }
}
