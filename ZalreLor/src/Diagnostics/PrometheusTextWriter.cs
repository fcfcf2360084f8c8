/*
 * Builds one Prometheus text document in memory. Gauge and Counter wrap a single value in a Sample
 * and pass it to Family, while Summary writes _sum and _count pairs. Both paths emit HELP and TYPE
 * lines and then hand each sample to writeSample. _families remembers every name written, so one
 * instance emits a family at most once, and ToString returns everything appended so far.
 */
using System.Globalization;
using System.Text;

namespace ZalreLor.Diagnostics;

/// <summary>
/// Accumulates metric families in the Prometheus text exposition format.
/// </summary>
public sealed class PrometheusTextWriter
{
    /// <summary>HTTP content type of the text exposition format v0.0.4.</summary>
    public const string ContentType = "text/plain; version=0.0.4; charset=utf-8";

    private readonly StringBuilder _text = new();
    /// <summary>
    /// Ordinal comparison means names that differ only in case count as separate families.
    /// </summary>
    private readonly HashSet<string> _families = new(StringComparer.Ordinal);

    /// <summary>One sample: a value plus optional labels (name -> value).</summary>
    public readonly record struct Sample(double Value, params (string Name, string Value)[] Labels);

    /// <summary>Writes a gauge family with a single unlabelled sample.</summary>
    public PrometheusTextWriter Gauge(string name, string help, double value) =>
        Family(name, "gauge", help, new[] { new Sample(value) });

    public PrometheusTextWriter()
    {
    }

    /// <summary>Writes a counter family with a single unlabelled sample.</summary>
    public PrometheusTextWriter Counter(string name, string help, double value) =>
        Family(name, "counter", help, new[] { new Sample(value) });

    /// <summary>Writes one family. Empty sample lists are skipped entirely so the output
    /// never carries HELP/TYPE lines without data. Writing the same family twice
    /// throws.</summary>
    public PrometheusTextWriter Family(
        string name,
        string type,
        string help,
        IEnumerable<Sample> samples)
    {
        var list = samples.ToList();
        // Returning before _families.Add leaves the name unclaimed, so a later call with samples
        // can still write it.
        if (list.Count == 0)
            return this;
        // The duplicate check runs before any append, so a rejected call leaves the text
        // unchanged.
        if (!_families.Add(name))
            throw new InvalidOperationException($"metric family {name} written twice");
        _text.Append("# HELP ").Append(name).Append(' ').Append(escapeHelp(help)).Append('\n');
        _text.Append("# TYPE ").Append(name).Append(' ').Append(type).Append('\n');
        foreach (var sample in list)
            writeSample(name, sample);
        return this;
    }

    /// <summary>Writes a summary family: <c>{name}_sum</c> and <c>{name}_count</c> series,
    /// one per set of labels (the quantile-less form of a Prometheus summary).</summary>
    public PrometheusTextWriter Summary(
        string name,
        string help,
        IEnumerable<(double Sum, long Count, (string Name, string Value)[] Labels)> samples)
    {
        var list = samples.ToList();
        if (list.Count == 0)
            return this;
        if (!_families.Add(name))
            throw new InvalidOperationException($"metric family {name} written twice");
        _text.Append("# HELP ").Append(name).Append(' ').Append(escapeHelp(help)).Append('\n');
        _text.Append("# TYPE ").Append(name).Append(" summary\n");
        // Each label set yields a _sum line and then a _count line; the long count is carried as
        // the double value of a Sample.
        foreach (var (sum, count, labels) in list)
        {
            writeSample(name + "_sum", new Sample(sum, labels));
            writeSample(name + "_count", new Sample(count, labels));
        }
        return this;
    }

    private void writeSample(string name, Sample sample)
    {
        _text.Append(name);
        // The pattern skips the braces both for an empty label array and for null, which a default
        // Sample or a summary tuple can carry.
        if (sample.Labels is { Length: > 0 })
        {
            _text.Append('{');
            for (var i = 0; i < sample.Labels.Length; i++)
            {
                if (i > 0)
                    _text.Append(',');
                // Labels keep the caller's order and only their values are escaped; for example,
                // name x, label (drive, t1) and value 2 give the line x{drive="t1"} 2.
                _text.Append(sample.Labels[i].Name).Append("=\"")
                     .Append(EscapeLabelValue(sample.Labels[i].Value)).Append('"');
            }
            _text.Append('}');
        }
        _text.Append(' ').Append(FormatValue(sample.Value)).Append('\n');
    }

    /// <summary>Prometheus float spelling: NaN / +Inf / -Inf, otherwise round-trip
    /// invariant-culture decimal.</summary>
    public static string FormatValue(double value)
    {
        if (double.IsNaN(value))
            return "NaN";
        if (double.IsPositiveInfinity(value))
            return "+Inf";
        if (double.IsNegativeInfinity(value))
            return "-Inf";
        // R gives a string that parses back to the same double, such as 0.1 for 0.1 and 3 for 3,
        // with a dot whatever the current culture.
        return value.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>Escapes backslash, double quote and newline inside label values.</summary>
    public static string EscapeLabelValue(string value) =>
        (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n");

    /// <summary>
    /// HELP text escapes only backslash and newline; double quotes stay literal here, unlike in
    /// label values.
    /// </summary>
    private static string escapeHelp(string help) => help.Replace("\\", "\\\\").Replace("\n", "\\n");

    public override string ToString() => _text.ToString();
}
