/*
 * Collects a patch's entry names, content tags and problems, and counts as Ok only while no
 * problem has been recorded.
 */
namespace BRATEVIA.Manifest;

public sealed class PatchInspection
{
    public List<string> Entries  { get; } = new();
    public List<string> Contents { get; } = new();
    public List<string> Problems { get; } = new();

    /// <summary>
    /// The tag must match exactly, including case, so "pack03" would not count.
    /// </summary>
    public bool HasPack03 => Contents.Contains("Pack03");
    public bool HasImport => Contents.Contains("Import");
    public bool Ok        => Problems.Count == 0;
}
