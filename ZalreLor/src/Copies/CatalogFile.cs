using System.Collections.Generic;

namespace ZalreLor.Copies;

/// <summary>
/// A logical catalog file as it appears inside an LTFS copy:
/// where it lives and on which tape(s) its extents are.
/// </summary>
public sealed record CatalogFile(
    string LogicalPath,
    string FileName,
    long Size,
    IReadOnlyCollection<string> Tapes,
    bool TapesKnown);
