/*
 * Catalogues backup copies by joining footer metadata with the files found on tape, and defines
 * the records used to plan a restore. Build first indexes every parseable file by name, then reads
 * the footers and follows each footer's PreviousId links back to the full copy. For every link it
 * collects the required file names and expected sizes, adding the deduplication files of any
 * session through addDeduplicationFiles. It then checks each required name against the file index
 * and gathers the tapes that hold them. The byName, parsedNames and metadata inputs are shared
 * with addDeduplicationFiles, which adds into the same required dictionary.
 */
namespace ZalreLor.Copies;

/// <summary>Whole-copy catalogue: joins the metadata of the <c>.fo4</c> footers with the <c>.he4</c> headers seen in the tapes.</summary>
public static class CopyCatalog
{
    const string EmptyCopyId = "Empty";

    /// <summary>
    /// Unknown codes never throw: a value of 7, for example, yields "Type7".
    /// </summary>
    public static string TypeName(int type) => type switch {
        0 => "Full",
        1 => "Differential",
        2 => "Incremental",
        3 => "SyntheticFull",
        _ => $"Type{type}"
    };

    /// <summary>
    /// Join footers (<c>.fo4</c>) with their headers (<c>.he4</c>). For each copy:
    /// (a) walks the chain to FULL via PreviousId (protects against loops);
    /// (b) adds the header, footer and declared resources of every link of its chain, plus the
    ///     deduplication files (<c>.se4</c>/<c>.tr4</c>/<c>.bl4</c>/<c>.ar4</c>) of its session;
    /// (c) for each resource, checks its size against the footer and accumulates tape file names;
    /// (d) declares the copy complete if the chain reaches FULL, the deduplication session is resolved,
    ///     all resources are present with the expected size and the set of tapes is known.
    /// </summary>
    public static CopyCatalogResult Build(IReadOnlyList<CatalogFile> files, Func<CatalogFile, StorageMetadataEntry> metadata)
    {
        var issues = new List<string>();
        var byName = new Dictionary<string, CatalogFile>(StringComparer.OrdinalIgnoreCase);
        var parsedNames = new Dictionary<CatalogFile, StorageResourceName>();
        foreach (var file in files)
        {
            // A file whose name does not parse is dropped here, so it can never satisfy a
            // requirement later.
            if (!StorageResourceName.TryParse(file.FileName, out var parsed))
                continue;
            // The first file with a given name wins. Later duplicates are left out of parsedNames
            // too, so their footer metadata is never read.
            if (!byName.TryAdd(file.FileName, file))
            {
                issues.Add($"{file.FileName} exists in several directories ({byName[file.FileName].LogicalPath}, {file.LogicalPath}) — using the first");
                continue;
            }
            parsedNames[file] = parsed;
        }

        // 1) Footers (resources, previous copy, session).
        var footers = new Dictionary<string, (FooterInfo Info, StorageResourceName Name)>(StringComparer.OrdinalIgnoreCase);
        var withoutMetadata = 0;
        foreach (var (file, parsed) in parsedNames)
        {
            if (parsed.Extension != "fo4")
                continue;
            // Footers for which metadata returns null, or an entry without a Footer, are only
            // counted; they produce no copy entry.
            var info = metadata(file)?.Footer;
            if (info is null) { withoutMetadata++; continue; }
            // When two footers share an id, the one met first in parsedNames iteration order is
            // kept.
            if (!footers.TryAdd(info.Id, (info, parsed)))
                issues.Add($"copy id {info.Id} appears in several footers — using {footers[info.Id].Name.Base}");
        }

        // 2) Chain of each footer (FULL downto this copy), with the resources declared there.
        var copies = new List<CopyEntry>();
        foreach (var (id, (info, resourceName)) in footers)
        {
            // The chain starts at this copy and grows backwards as predecessors are appended.
            var chain = new List<(FooterInfo f, StorageResourceName n)> { (info, resourceName) };
            var chainComplete = true;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { id };
            var previous = info.PreviousId;
            // A null, empty or EmptyCopyId PreviousId marks the end of the chain, meaning the full
            // copy has been reached.
            while (!string.IsNullOrEmpty(previous) && previous != EmptyCopyId)
            {
                // Revisiting an id stops a loop: for A→B→A, B is added and then A fails seen.Add.
                // A predecessor without a footer also stops the walk. Either case marks the chain
                // incomplete, but the partial chain is still used for requirements.
                if (!seen.Add(previous) || !footers.TryGetValue(previous, out var link)) { chainComplete = false; break; }
                chain.Add(link);
                previous = link.Info.PreviousId;
            }
            chain.Reverse(); // FULL first

            // This maps a file name to its expected size, where null means only presence is
            // checked. TryAdd keeps the first value, so a later size for an already-added name is
            // ignored.
            var required = new Dictionary<string, long?>(StringComparer.OrdinalIgnoreCase);
            var deduplicated = false;
            var dedupResolved = true; // false if the session or one of its transactions can't be read
            foreach (var (f, n) in chain)
            {
                // The header and footer of every link are required, with no size to check.
                required.TryAdd(StorageResourceName.Format(n.CreatorId, n.Tag, n.Id, "he4"), null);
                required.TryAdd(StorageResourceName.Format(n.CreatorId, n.Tag, n.Id, "fo4"), null);
                foreach (var resource in f.Resources)
                    required.TryAdd(StorageResourceName.Format(n.CreatorId, n.Tag, n.Id, resource.Extension), resource.Size);
                if (!string.IsNullOrEmpty(f.DeduplicationSession))
                {
                    deduplicated = true;
                    // A session that cannot be resolved still contributes its files, but the copy
                    // can no longer be Complete.
                    if (!addDeduplicationFiles(f.DeduplicationSession!, byName, parsedNames, metadata, required))
                        dedupResolved = false;
                }
            }

            // 3) Resources found on the tapes.
            var foundFiles = new List<string>();
            var missingFiles = new List<string>();
            var sizeMismatches = new List<string>();
            var tapes = new SortedSet<string>(StringComparer.Ordinal);
            var tapesKnown = true;
            // Lookups are case-insensitive because byName uses OrdinalIgnoreCase.
            foreach (var (name, size) in required)
            {
                if (!byName.TryGetValue(name, out var located))
                {
                    missingFiles.Add(name);
                    continue;
                }
                // The size is compared only when the footer declared one. A mismatched file still
                // counts as found, and its tapes are still collected.
                if (size is { } expected && located.Size != expected)
                    sizeMismatches.Add($"{name}: {located.Size} bytes, footer says {expected}");
                foundFiles.Add(located.FileName);
                tapes.UnionWith(located.Tapes);
                // One located file with unknown tapes makes the whole tape set unknown.
                tapesKnown &= located.TapesKnown;
            }
            // Sorting ordinally gives stable output regardless of dictionary order.
            missingFiles.Sort(StringComparer.Ordinal);
            foundFiles.Sort(StringComparer.Ordinal);

            var hidden = info.IsHidden;
            copies.Add(new CopyEntry {
                Id = id,
                ResourceBase = resourceName.Base,
                CreatorId = info.CreatorId ?? resourceName.CreatorId,
                CreatorName = info.CreatorName,
                CreatorType = info.CreatorType,
                CollectionId = info.CollectionId,
                Label = info.Label,
                Type = TypeName(info.Type),
                CreatedUtc = DateTimeOffset.FromUnixTimeMilliseconds(info.CreationDateUtcMs).UtcDateTime,
                Size = info.Size,
                IsHidden = hidden,
                Chain = chain.Select(c => c.f.Id).ToList(),
                ChainComplete = chainComplete,
                Deduplicated = deduplicated,
                DeduplicationResolved = dedupResolved,
                RequiredFiles = required.Count,
                FoundFiles = foundFiles,
                MissingFiles = missingFiles,
                SizeMismatches = sizeMismatches,
                RequiredTapes = tapes.ToList(),
                Complete = chainComplete && dedupResolved && missingFiles.Count == 0 && sizeMismatches.Count == 0 && tapesKnown
            });
        }

        // Ties on creation time are broken by resource base, so the ordering is deterministic.
        copies = copies
            .OrderBy(c => c.CreatedUtc)
            .ThenBy(c => c.ResourceBase, StringComparer.Ordinal)
            .ToList();
        return new CopyCatalogResult(copies, withoutMetadata, issues);
    }

    /// <summary>Adds the deduplication objects of a session (<c>creator:tag:eof</c>) to the set of required files.</summary>
    static bool addDeduplicationFiles(string session, IReadOnlyDictionary<string, CatalogFile> byName, IReadOnlyDictionary<CatalogFile, StorageResourceName> parsedNames, Func<CatalogFile, StorageMetadataEntry> metadata, Dictionary<string, long?> required)
    {
        // A session such as "Abc:t:12" splits into creator "abc", tag "t" and id 12. A malformed
        // session returns false before any file is added, which skips the fallback below.
        var parts = session.Split(':');
        if (parts.Length != 3 || !long.TryParse(parts[2], out var eof))
            return false;
        // The creator is lowercased before it is used in names and in the creator comparison of
        // the fallback.
        var creator = parts[0].ToLowerInvariant();
        var tag = parts[1];
        var resolved = true;
        var sessionBase = StorageResourceName.Format(creator, tag, eof, "se4");
        required.TryAdd(sessionBase, null);
        // Resolution needs the session file to be present and to carry Session metadata; otherwise
        // the session counts as unresolved.
        if (byName.TryGetValue(sessionBase, out var sessionFile) && metadata(sessionFile)?.Session is { } info)
        {
            foreach (var transaction in info.Transactions)        // "tag:transactionId"
            {
                var kv = transaction.Split(':');
                // A malformed transaction entry marks the session unresolved, but the remaining
                // transactions are still processed.
                if (kv.Length != 2 || !long.TryParse(kv[1], out var txId)) { resolved = false; continue; }
                // The transaction file uses the tag from the entry, while its blobs and arrays use
                // the tag stored in the transaction metadata.
                var txBase = StorageResourceName.Format(creator, kv[0], txId, "tr4");
                required.TryAdd(txBase, null);
                if (!byName.TryGetValue(txBase, out var transactionFile) || metadata(transactionFile)?.Transaction is not { } txInfo) { resolved = false; continue; }
                foreach (var blob in txInfo.Blobs)
                    required.TryAdd(StorageResourceName.Format(creator, txInfo.Tag, blob, "bl4"), null);
                foreach (var array in txInfo.Arrays)
                    required.TryAdd(StorageResourceName.Format(creator, txInfo.Tag, array, "ar4"), null);
            }
        }
        else
            resolved = false;
        // If the session can't be fully resolved, require every deduplication file of this creator.
        if (!resolved)
            foreach (var (file, name) in parsedNames)
                if (name.CreatorId == creator && name.Extension is "se4" or "tr4" or "bl4" or "ar4")
                    required.TryAdd(file.FileName, null);
        // If the result is false, every .se4, .tr4, .bl4 and .ar4 file of this creator has already
        // been added as required.
        return resolved;
    }
}

// Restore exchange plan: demand per tape, drive state and timing options.
public sealed record RestoreTapeDemand(string Label, bool Offline, int Files, int Objects, long Bytes);
/// <summary>
/// DriveId is nullable, so a drive can be described without an id.
/// </summary>
public sealed record RestoreDrive(int? DriveId, string LoadedLabel);
/// <summary>
/// Timing inputs for estimating a tape exchange plan. The properties are init-only with defaults,
/// so a with expression can override a single value.
/// </summary>
public sealed record RestorePlanOptions
{
    public double ReadMBps { get; init; } = 200;
    public double LoadSeconds { get; init; } = 120;
    public double UnloadSeconds { get; init; } = 60;
    public double PerObjectSeconds { get; init; } = 5;
}
