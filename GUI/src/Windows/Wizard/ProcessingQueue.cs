using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Core.Runtime;
using Core.Utils.Logging;
using Core.Utils.Media;
using GUI.Localization;

namespace GUI.Windows.Wizard;

/// <summary>One submitted job: a snapshot of the options plus what the queue rail shows for it.</summary>
public sealed class QueueJob
{
    public int Id { get; init; }
    public required PipelineOptions Options { get; init; }
    public required IReadOnlyCollection<string> DirtyKeys { get; init; }
    public double? SourceFps { get; init; }
    public double? SourceDurationSeconds { get; init; }
    public string? OutputStreamKey { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    /// <summary>An empty string means no tooltip.</summary>
    public string Tip { get; init; } = string.Empty;
}

/// <summary>
/// Jobs waiting behind the running one. Every change raises <see cref="Changed"/>.
/// </summary>
public sealed class ProcessingQueue
{
    private readonly List<QueueJob> _pending = [];
    private int _nextId;

    public event Action? Changed;

    /// <summary>Waiting jobs only; the running one is <see cref="Current"/>.</summary>
    public int Count => _pending.Count;
    public QueueJob? Current { get; private set; }
    public IReadOnlyList<QueueJob> Pending => _pending;

    /// <summary>
    /// Snapshots the options and keys, because the caller passes the live session options the user
    /// keeps editing.
    /// </summary>
    public QueueJob Describe(PipelineOptions options, ISet<string> dirtyKeys, double? sourceFps,
        double? sourceDurationSeconds, string? outputStreamKey)
    {
        var o = CloneOptions(options);
        bool stitch = o.Mode == ProcessingMode.Stitch;
        var inputs = stitch ? o.LeftInput : o.Input;
        string token = stitch ? Strings.QueueSourceStitch
            : inputs.Count > 0 && MediaTools.IsLiveStream(inputs[0]) ? Strings.QueueSourceStream : Strings.QueueSourceFile;
        var tip = new List<string>();
        if (stitch)
        {
            if (o.LeftInput.Count > 0) tip.Add(Strings.QueueTipLeft(Join(o.LeftInput)));
            if (o.RightInput.Count > 0) tip.Add(Strings.QueueTipRight(Join(o.RightInput)));
        }
        else if (o.Input.Count > 0)
        {
            tip.Add(Strings.QueueTipSource(Join(o.Input)));
        }
        if (!string.IsNullOrWhiteSpace(o.OutputPath)) tip.Add(Strings.QueueTipOutput(LogRedactor.Scrub(o.OutputPath)));

        return new QueueJob
        {
            Id = ++_nextId,
            Options = o,
            DirtyKeys = new HashSet<string>(dirtyKeys, StringComparer.OrdinalIgnoreCase),
            SourceFps = sourceFps,
            SourceDurationSeconds = sourceDurationSeconds,
            OutputStreamKey = outputStreamKey,
            Name = inputs.Count > 0 ? LogRedactor.Scrub(Path.GetFileName(inputs[0])) : Strings.QueueJobUnnamed,
            Detail = Strings.QueueJobDetail(Strings.SportName(o.Sport), o.OutputHeight, token),
            Tip = string.Join("\n", tip),
        };
    }

    private static string Join(IReadOnlyList<string> paths) => LogRedactor.Scrub(string.Join(", ", paths));

    /// <summary>
    /// The list members are replaced as a whole by the wizard, so only the dictionaries need their
    /// own copies.
    /// </summary>
    public static PipelineOptions CloneOptions(PipelineOptions o) => o with
    {
        EncodeOptions = o.EncodeOptions is null ? null! : new(o.EncodeOptions),
        DetectExecutionProviders = o.DetectExecutionProviders?.ToDictionary(p => p.Key, p => new Dictionary<string, string>(p.Value))!,
    };

    public void Add(QueueJob job)
    {
        _pending.Add(job);
        Changed?.Invoke();
    }

    public bool Replace(int id, QueueJob job)
    {
        int index = _pending.FindIndex(j => j.Id == id);
        if (index < 0) return false;
        _pending[index] = job;
        Changed?.Invoke();
        return true;
    }

    public void SetCurrent(QueueJob? job)
    {
        Current = job;
        Changed?.Invoke();
    }

    public bool TryDequeue([NotNullWhen(true)] out QueueJob? job)
    {
        job = _pending.FirstOrDefault();
        if (job is null) return false;
        _pending.RemoveAt(0);
        Changed?.Invoke();
        return true;
    }

    public void Remove(int id)
    {
        _pending.RemoveAll(j => j.Id == id);
        Changed?.Invoke();
    }

    /// <summary>Moves a job up (negative) or down (positive), clamped to the list.</summary>
    public void Move(int id, int delta)
    {
        int index = _pending.FindIndex(j => j.Id == id);
        if (index < 0) return;
        var job = _pending[index];
        _pending.RemoveAt(index);
        _pending.Insert(Math.Clamp(index + delta, 0, _pending.Count), job);
        Changed?.Invoke();
    }

    public void Clear()
    {
        _pending.Clear();
        Changed?.Invoke();
    }
}
