using System.Collections.Generic;

namespace ZalreLor.Copies;

/// <summary>
/// Plain summary of <see cref="CopyCatalog.List"/>: the copies plus a count
/// of footers that carried no medium metadata at all (e.g. 1.x LTFS media,
/// which predate the metadata footer).
/// </summary>
public sealed record CopyCatalogResult(
    IReadOnlyList<CopyEntry> Copies,
    int FootersWithoutMetadata,
    IReadOnlyList<string> Warnings);
