/*
 * Describes one offered file or directory by name, size and kind.
 */
namespace SyriVan.Shared;

public sealed record OfferedFile(string Name, long Size, bool Directory);
