/*
 * Holds pipeline settings as case-insensitive keys, each with an ordered list of raw, possibly
 * null values, merges a config-file document with a command-line one, and lists every pair; the
 * load result record bundles a document with what was parsed from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Core.Utils;
using Core.Utils.Logging;

namespace Core.Runtime;

public sealed class PipelineConfigException(string message) : Exception(message);

public sealed class PipelineSettingsDocument
{
    private readonly Dictionary<string, List<string?>> _values = new(StringComparer.OrdinalIgnoreCase);

    public IEnumerable<string> Keys => _values.Keys;

    public bool Contains(string key) => _values.ContainsKey(PipelineSettings.NormalizeKey(key));

    public IReadOnlyList<string?>? GetValues(string key)
        => _values.TryGetValue(PipelineSettings.NormalizeKey(key), out var values) ? values : null;

    /// <summary>
    /// Repeated keys accumulate, e.g. Add("x", "1") then Add("x") leaves x holding [1, null].
    /// </summary>
    public void Add(string key, string? value = null)
    {
        key = PipelineSettings.NormalizeKey(key);
        if (!_values.TryGetValue(key, out var values))
        {
            values = [];
            _values[key] = values;
        }

        values.Add(value);
    }

    /// <summary>
    /// A key present in both takes the command-line list whole, e.g. config a=[1,2] and command
    /// line a=[3] give a=[3]; lists are copied, so later Adds to either input leave the result
    /// unchanged.
    /// </summary>
    public static PipelineSettingsDocument Merge(PipelineSettingsDocument fromConfig, PipelineSettingsDocument fromCli)
    {
        var result = new PipelineSettingsDocument();
        foreach (var entry in fromConfig._values)
            result._values[entry.Key] = [.. entry.Value];

        foreach (var entry in fromCli._values)
            result._values[entry.Key] = [.. entry.Value];

        return result;
    }

    public IEnumerable<(string Key, string? Value)> GetEntries()
    {
        foreach (var key in _values.Keys.OrderBy(key => key, StringComparer.OrdinalIgnoreCase))
        {
            var values = _values[key];
            for (var i = 0; i < values.Count; i++)
                yield return (key, values[i]);
        }
    }
}

public sealed record PipelineSettingsLoadResult(
    PipelineOptions Options,
    HashSet<string> DirtyKeys,
    PipelineSettingsDocument Document,
    IReadOnlyList<string> IgnoredKeys,
    IReadOnlyList<string> AdvancedKeys,
    string FileVersion);
