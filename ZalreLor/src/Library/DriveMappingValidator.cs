/*
 * Checks the configured drive id → tape device map. After a reset every drive is empty, so a
 * mapped device that reports a loaded tape belongs to another drive. After a mount the LTFS volume
 * serial (the first six characters of the barcode, as mkltfs -s writes it) must belong to the
 * cartridge that was loaded.
 */
namespace ZalreLor.Library;

public static class DriveMappingValidator
{
    public static (IReadOnlyList<string> Problems, IReadOnlyList<string> Warnings) ValidateAfterReset(
        IReadOnlyList<int> driveIds, IReadOnlyDictionary<int, string> mapping,
        Func<string, bool> deviceExists, Func<string, bool?> deviceEmpty)
    {
        var problems = new List<string>();
        var warnings = new List<string>();

        foreach (var id in driveIds)
        {
            if (!mapping.TryGetValue(id, out var device) || string.IsNullOrEmpty(device))
                warnings.Add($"drive {id} has no device in the configuration and will not be used");
        }

        foreach (var group in mapping.Where(kv => !string.IsNullOrEmpty(kv.Value)).GroupBy(kv => kv.Value, StringComparer.Ordinal))
        {
            if (group.Count() > 1)
                problems.Add($"device {group.Key} is mapped to several drives ({string.Join(", ", group.Select(kv => kv.Key).OrderBy(k => k))})");
        }

        foreach (var (id, device) in mapping.OrderBy(kv => kv.Key))
        {
            if (string.IsNullOrEmpty(device))
                continue;
            if (!driveIds.Contains(id))
                warnings.Add($"drive {id} ({device}) is configured but the library reports no such drive");
            if (!deviceExists(device))
            {
                problems.Add($"device {device} of drive {id} does not exist");
                continue;
            }
            if (deviceEmpty(device) is false)
                problems.Add($"device {device} of drive {id} reports a tape although every drive was unloaded — the map points at another drive");
        }

        return (problems, warnings);
    }

    public static (string? Problem, string? Warning) CheckMountedVolume(string barcode, string? volumeSerial, IReadOnlyCollection<string> knownBarcodes)
    {
        if (string.IsNullOrEmpty(volumeSerial))
            return (null, $"volume serial of tape {barcode} can't be read — mapping not verified");

        static string serialOf(string code) => code[..Math.Min(6, code.Length)];

        if (string.Equals(serialOf(barcode), volumeSerial, StringComparison.OrdinalIgnoreCase))
            return (null, null);

        var owner = knownBarcodes.FirstOrDefault(b => !string.Equals(b, barcode, StringComparison.Ordinal)
                                                      && string.Equals(serialOf(b), volumeSerial, StringComparison.OrdinalIgnoreCase));
        if (owner is not null)
            return ($"mounted volume {volumeSerial} belongs to cartridge {owner}, not to {barcode} — drives are swapped in the map", null);

        return (null, $"mounted volume serial {volumeSerial} does not match barcode {barcode}");
    }
}
