/*
 * Keeps several producer threads advancing their frames together. One lock guards all state, and
 * Monitor pulses wake waiters after each change. In key mode, each participant reports its next
 * frame key to Decide, which blocks until that key is within the ahead window of the slowest
 * active participant; it then returns Commit, Drop or Stop based on the drop-through key and the
 * keys chosen for drop-next requests. In timestamp mode, for exactly two participants, Decide
 * blocks until both sides have a pending candidate, then resolves the pair together. Stop
 * requests, end of stream, pausing and a reader-open barrier change what waiting callers get.
 */
namespace Core.Pipeline.Stages.Produce;

/// <summary>
/// Result of one Decide call. For a paired timestamp decision, FrameId is the synchronized pair id;
/// for a single-side synchronization drop it is the caller's key. The per-participant drop counts
/// are filled only for those single-side drops.
/// </summary>
public readonly record struct FrameDecision(
    FrameAction Action,
    long FrameId,
    FrameDropReason DropReason = FrameDropReason.None,
    double TimestampDifferenceSeconds = 0,
    long TimestampDropCountParticipant0 = 0,
    long TimestampDropCountParticipant1 = 0);

public sealed class ProduceSyncCoordinator
{
    /// <summary>
    /// Latest key each participant reported in key mode, valid only while the matching
    /// _hasNextFrameKey flag is set.
    /// </summary>
    private readonly long[] _nextFrameKeys;
    private readonly bool[] _hasNextFrameKey;
    private readonly bool[] _isEos;
    /// <summary>
    /// Highest key each participant has been decided on. It starts at long.MinValue so that any
    /// first key passes the ordering checks.
    /// </summary>
    private readonly long[] _lastDecidedKeys;
    /// <summary>
    /// Keys picked for drop-next requests. _countedDropKeys records which dropped keys were already
    /// counted, so a key dropped by several participants adds to _droppedFrames only once.
    /// </summary>
    private readonly HashSet<long> _explicitDropKeys = [];
    private readonly HashSet<long> _countedDropKeys = [];
    private readonly int _aheadWindow;
    private readonly double? _timestampToleranceSeconds;
    /// <summary>
    /// Timestamp mode: each participant's pending frame key and time, waiting for its partner.
    /// </summary>
    private readonly long[] _timestampCandidateKeys;
    private readonly double[] _timestampCandidateSeconds;
    private readonly bool[] _hasTimestampCandidate;
    /// <summary>
    /// Decisions written by whichever thread resolves a pair and collected later by the owning
    /// participant's own Decide call.
    /// </summary>
    private readonly FrameDecision[] _timestampDecisions;
    private readonly bool[] _hasTimestampDecision;
    private readonly long[] _timestampDropCountsByParticipant;
    private readonly object _gate = new();
    /// <summary>
    /// In key mode, every key at or below this value is dropped; only RequestDropThrough raises it.
    /// </summary>
    private long _dropThroughKeyInclusive = long.MinValue;
    /// <summary>
    /// Drop-next requests not yet turned into keys (key mode) or into pair drops (timestamp mode).
    /// </summary>
    private int _pendingDropNextRequests;
    /// <summary>
    /// Timestamp mode: number of pair drops waiting to apply to upcoming resolved pairs.
    /// </summary>
    private int _timestampPairDropRequestsReady;
    private bool _stopRequested;
    private bool _paused;
    private int _readerOpenParticipantCount;
    private int _readerOpenArrivals;
    private Exception? _readerOpenError;
    private long _nextSynchronizedFrameId;
    /// <summary>
    /// After a stop caused by end of stream, keys up to this value still proceed; long.MinValue
    /// means stop at once.
    /// </summary>
    private long _eosCatchUpKey = long.MinValue;
    private long _droppedFrames;
    /// <summary>
    /// Older side of the previous out-of-tolerance pair, or -1. A one-side drop happens only when
    /// the same side is older twice in a row.
    /// </summary>
    private int _previousOutOfToleranceOlderParticipant = -1;

    public ProduceSyncCoordinator(int participantCount, int aheadWindow = 4, double? timestampToleranceSeconds = null)
    {
        if (participantCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(participantCount), "Participant count must be positive.");
        }

        if (aheadWindow < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(aheadWindow), "Ahead window must be non-negative.");
        }

        // A tolerance switches Decide into timestamp mode, which always pairs exactly two
        // candidates.
        if (timestampToleranceSeconds is not null)
        {
            if (participantCount != 2)
            {
                throw new ArgumentException("Timestamp synchronization requires exactly two participants.", nameof(participantCount));
            }

            if (!double.IsFinite(timestampToleranceSeconds.Value) || timestampToleranceSeconds.Value <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(timestampToleranceSeconds), "Timestamp tolerance must be finite and positive.");
            }
        }

        ParticipantCount = participantCount;
        AheadWindow = aheadWindow;
        _aheadWindow = aheadWindow;
        _timestampToleranceSeconds = timestampToleranceSeconds;
        _nextFrameKeys = new long[participantCount];
        _hasNextFrameKey = new bool[participantCount];
        _isEos = new bool[participantCount];
        _lastDecidedKeys = new long[participantCount];
        _timestampCandidateKeys = new long[participantCount];
        _timestampCandidateSeconds = new double[participantCount];
        _hasTimestampCandidate = new bool[participantCount];
        _timestampDecisions = new FrameDecision[participantCount];
        _hasTimestampDecision = new bool[participantCount];
        _timestampDropCountsByParticipant = new long[participantCount];
        Array.Fill(_lastDecidedKeys, long.MinValue);
    }

    public int ParticipantCount { get; }

    public int AheadWindow { get; }

    public long DroppedFrames
    {
        get
        {
            lock (_gate)
            {
                return _droppedFrames;
            }
        }
    }

    public bool IsStopRequested
    {
        get
        {
            lock (_gate)
            {
                return _stopRequested;
            }
        }
    }

    public FrameDecision Decide(int participantId, long nextFrameKey, double timestampSeconds, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            ValidateParticipant(participantId);

            // A participant that has signalled end of stream gets Stop for every later key.
            if (_isEos[participantId])
            {
                return new FrameDecision(FrameAction.Stop, nextFrameKey);
            }

            if (_timestampToleranceSeconds is not null)
            {
                return DecideTimestampSynchronizedLocked(participantId, nextFrameKey, timestampSeconds, cancellationToken);
            }

            // Key mode accepts a repeated key but rejects one lower than the last reported key.
            if (_hasNextFrameKey[participantId] && nextFrameKey < _nextFrameKeys[participantId])
            {
                throw new InvalidOperationException(
                    $"Coordinator received non-monotonic next frame key for participant {participantId}: current={nextFrameKey}, previous={_nextFrameKeys[participantId]}.");
            }

            _hasNextFrameKey[participantId] = true;
            _nextFrameKeys[participantId] = nextFrameKey;
            // A new key can raise the barrier, so waiting threads are woken to recheck.
            Monitor.PulseAll(_gate);

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Keys up to the catch-up key still proceed, so the other participants reach the
                // point where the ended one stopped. With the catch-up key at long.MinValue, every
                // key stops.
                if (_stopRequested && nextFrameKey > _eosCatchUpKey)
                {
                    return new FrameDecision(FrameAction.Stop, nextFrameKey);
                }

                if (_paused)
                {
                    WaitForStateChangeLocked(cancellationToken);
                    continue;
                }

                if (!TryGetBarrierKeyLocked(out var barrierKey))
                {
                    WaitForStateChangeLocked(cancellationToken);
                    continue;
                }

                ResolvePendingDropNextRequestsLocked(barrierKey);

                // With aheadWindow 4 and next keys 10 and 16, the barrier is 10. The participant
                // at 16 waits until the slower one reports 12 or more.
                if (nextFrameKey <= barrierKey + _aheadWindow)
                {
                    break;
                }

                WaitForStateChangeLocked(cancellationToken);
            }

            var shouldDrop = ShouldDropFrameLocked(nextFrameKey);
            var action = shouldDrop ? FrameAction.Drop : FrameAction.Commit;
            if (shouldDrop)
            {
                CountCoordinatedDropLocked(nextFrameKey);
            }
            // The recorded key is only raised, because repeated keys are allowed.
            if (nextFrameKey > _lastDecidedKeys[participantId])
            {
                _lastDecidedKeys[participantId] = nextFrameKey;
            }
            // Drop keys that every active participant has already decided past are forgotten here.
            CleanupResolvedDropKeysLocked();
            Monitor.PulseAll(_gate);
            return new FrameDecision(action, nextFrameKey, shouldDrop ? FrameDropReason.Policy : FrameDropReason.None);
        }
    }

    public void SignalEos(int participantId)
    {
        lock (_gate)
        {
            ValidateParticipant(participantId);

            if (_isEos[participantId])
            {
                return;
            }

            // Marking end of stream and clearing the key removes this participant from the
            // barrier, so the others are no longer held back by it.
            _isEos[participantId] = true;
            _hasNextFrameKey[participantId] = false;
            // Only the first stop sets the catch-up key; if a stop was already requested, the
            // catch-up key stays unchanged.
            if (!_stopRequested)
            {
                _eosCatchUpKey = _lastDecidedKeys[participantId];
            }
            RequestStopAllLocked($"participant {participantId} reached EOS");
            Monitor.PulseAll(_gate);
        }
    }

    public bool RequestStopAll(string reason)
    {
        lock (_gate)
        {
            // An explicit stop cancels any end-of-stream catch-up, so every participant stops at
            // its next check.
            _eosCatchUpKey = long.MinValue;
            var requested = RequestStopAllLocked(reason);
            Monitor.PulseAll(_gate);
            return requested;
        }
    }

    public void SetPaused(bool paused)
    {
        lock (_gate)
        {
            _paused = paused;
            Monitor.PulseAll(_gate);
        }
    }

    public bool RequestDropNext()
    {
        lock (_gate)
        {
            // Nothing is queued once a stop is requested, and the false result says so.
            if (_stopRequested)
            {
                return false;
            }

            _pendingDropNextRequests++;
            Monitor.PulseAll(_gate);
            return true;
        }
    }

    public bool RequestDropThrough(long frameKeyInclusive)
    {
        lock (_gate)
        {
            // The threshold only moves forward; an equal or lower key is rejected with false.
            if (frameKeyInclusive <= _dropThroughKeyInclusive)
            {
                return false;
            }

            _dropThroughKeyInclusive = frameKeyInclusive;
            Monitor.PulseAll(_gate);
            return true;
        }
    }

    public void ConfigureReaderOpenBarrier(int participantCount)
    {
        if (participantCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(participantCount), "Reader-open participant count must not be negative.");
        }

        lock (_gate)
        {
            // The barrier must be set before any reader arrives. Setting it also clears an earlier
            // open error.
            if (_readerOpenArrivals != 0)
            {
                throw new InvalidOperationException("Cannot configure reader-open barrier after participants have arrived.");
            }

            _readerOpenParticipantCount = participantCount;
            _readerOpenError = null;
            Monitor.PulseAll(_gate);
        }
    }

    public void SignalReaderOpenFailed(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);

        lock (_gate)
        {
            // Only the first error is kept. Requesting a stop lets readers waiting at the barrier
            // leave.
            _readerOpenError ??= error;
            RequestStopAllLocked("reader open failed");
            Monitor.PulseAll(_gate);
        }
    }

    public void SignalReaderOpenedAndWait(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // A count of 0 or 1 means there is no barrier, so the call returns without counting
            // the arrival.
            if (_readerOpenParticipantCount <= 1)
            {
                return;
            }

            _readerOpenArrivals++;
            if (_readerOpenArrivals > _readerOpenParticipantCount)
            {
                throw new InvalidOperationException("Too many participants arrived at reader-open barrier.");
            }
            Monitor.PulseAll(_gate);

            while (_readerOpenArrivals < _readerOpenParticipantCount)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (_readerOpenError is not null)
                {
                    throw new InvalidOperationException("Reader-open barrier failed because another reader failed to open.", _readerOpenError);
                }

                // A stop with no recorded error releases the waiter without an exception.
                if (_stopRequested)
                {
                    return;
                }

                WaitForStateChangeLocked(cancellationToken);
            }

            // Checked again after the last arrival, because an error may have been recorded before
            // the count filled.
            if (_readerOpenError is not null)
            {
                throw new InvalidOperationException("Reader-open barrier failed because another reader failed to open.", _readerOpenError);
            }
        }
    }

    private FrameDecision DecideTimestampSynchronizedLocked(
        int participantId,
        long nextFrameKey,
        double timestampSeconds,
        CancellationToken cancellationToken)
    {
        if (!double.IsFinite(timestampSeconds))
        {
            throw new InvalidOperationException($"Coordinator received a non-finite timestamp for participant {participantId}: {timestampSeconds}.");
        }

        // Each participant may have only one unresolved candidate at a time.
        if (_hasTimestampCandidate[participantId])
        {
            throw new InvalidOperationException($"Coordinator received another timestamp candidate before resolving participant {participantId}'s pending frame.");
        }

        // Timestamp mode requires strictly increasing keys, unlike key mode.
        if (nextFrameKey <= _lastDecidedKeys[participantId])
        {
            throw new InvalidOperationException(
                $"Coordinator received non-monotonic next frame key for participant {participantId}: current={nextFrameKey}, previous={_lastDecidedKeys[participantId]}.");
        }

        _hasTimestampCandidate[participantId] = true;
        _timestampCandidateKeys[participantId] = nextFrameKey;
        _timestampCandidateSeconds[participantId] = timestampSeconds;
        Monitor.PulseAll(_gate);

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Stop takes precedence even over a decision already written for this participant.
            if (_stopRequested)
            {
                _hasTimestampCandidate[participantId] = false;
                return new FrameDecision(FrameAction.Stop, nextFrameKey);
            }

            // The partner thread may have written this decision. Collecting it frees this
            // participant's slot for its next candidate.
            if (_hasTimestampDecision[participantId])
            {
                var decision = _timestampDecisions[participantId];
                _hasTimestampDecision[participantId] = false;
                _hasTimestampCandidate[participantId] = false;
                _lastDecidedKeys[participantId] = nextFrameKey;
                Monitor.PulseAll(_gate);
                return decision;
            }

            if (_paused)
            {
                WaitForStateChangeLocked(cancellationToken);
                continue;
            }

            // Whichever participant finds both candidates present resolves the pair for both of
            // them.
            ResolveTimestampCandidatesLocked();
            if (!_hasTimestampDecision[participantId])
            {
                WaitForStateChangeLocked(cancellationToken);
            }
        }
    }

    private void ResolveTimestampCandidatesLocked()
    {
        // Resolves only when both candidates are pending and no earlier decision is still
        // uncollected, so pairs never overlap.
        if (_hasTimestampDecision.Any(hasDecision => hasDecision) || _hasTimestampCandidate.Any(hasCandidate => !hasCandidate))
        {
            return;
        }

        var timestampDifference = Math.Abs(_timestampCandidateSeconds[0] - _timestampCandidateSeconds[1]);
        // With tolerance 0.02 s, candidates at 1.00 and 1.05 differ by 0.05, and participant 0 is
        // older. The first such pair only records 0 as older and still commits as a pair. Each
        // following pair that again finds 0 older beyond tolerance drops only participant 0's
        // frame, while participant 1 keeps its candidate for the next round.
        if (timestampDifference > _timestampToleranceSeconds!.Value)
        {
            var olderParticipant = _timestampCandidateSeconds[0] < _timestampCandidateSeconds[1] ? 0 : 1;
            if (_previousOutOfToleranceOlderParticipant == olderParticipant)
            {
                _timestampDropCountsByParticipant[olderParticipant]++;
                _droppedFrames++;
                _timestampDecisions[olderParticipant] = new FrameDecision(
                    FrameAction.Drop,
                    _timestampCandidateKeys[olderParticipant],
                    FrameDropReason.Synchronization,
                    timestampDifference,
                    _timestampDropCountsByParticipant[0],
                    _timestampDropCountsByParticipant[1]);
                _hasTimestampDecision[olderParticipant] = true;
                Monitor.PulseAll(_gate);
                return;
            }

            _previousOutOfToleranceOlderParticipant = olderParticipant;
        }
        else
        {
            // A pair within tolerance resets the older-side streak.
            _previousOutOfToleranceOlderParticipant = -1;
        }

        // Synchronized ids count resolved pairs from 0, including pairs dropped by policy but not
        // single-side drops.
        var frameId = _nextSynchronizedFrameId++;
        var shouldDrop = _timestampPairDropRequestsReady > 0;
        if (shouldDrop)
        {
            _timestampPairDropRequestsReady--;
            _droppedFrames++;
        }

        // Requests move to the ready count only after this pair's drop choice, so they apply
        // starting with the next pair. For example, one RequestDropNext leaves this pair committed
        // and drops the following one.
        _timestampPairDropRequestsReady += _pendingDropNextRequests;
        _pendingDropNextRequests = 0;

        var action = shouldDrop ? FrameAction.Drop : FrameAction.Commit;
        var reason = shouldDrop ? FrameDropReason.Policy : FrameDropReason.None;
        for (var participantId = 0; participantId < ParticipantCount; participantId++)
        {
            _timestampDecisions[participantId] = new FrameDecision(
                action,
                frameId,
                reason,
                timestampDifference);
            _hasTimestampDecision[participantId] = true;
        }
        Monitor.PulseAll(_gate);
    }

    /// <summary>
    /// The barrier is the smallest next key among participants not at end of stream. It fails while
    /// any active participant has not reported a key yet, or when no participant is active.
    /// </summary>
    private bool TryGetBarrierKeyLocked(out long barrierKey)
    {
        barrierKey = long.MaxValue;
        var hasActiveParticipant = false;

        for (var participantId = 0; participantId < ParticipantCount; participantId++)
        {
            if (_isEos[participantId])
            {
                continue;
            }

            hasActiveParticipant = true;
            if (!_hasNextFrameKey[participantId])
            {
                barrierKey = 0;
                return false;
            }

            if (_nextFrameKeys[participantId] < barrierKey)
            {
                barrierKey = _nextFrameKeys[participantId];
            }
        }

        if (!hasActiveParticipant)
        {
            barrierKey = 0;
            return false;
        }

        return true;
    }

    private void ResolvePendingDropNextRequestsLocked(long barrierKey)
    {
        if (_pendingDropNextRequests == 0)
        {
            return;
        }

        // Requests map to keys just past the furthest reported key. For example, next keys 10 and
        // 12 with two pending requests add keys 13 and 14.
        var referenceKey = long.MinValue;
        for (var participantId = 0; participantId < ParticipantCount; participantId++)
        {
            if (!_isEos[participantId] && _hasNextFrameKey[participantId] && _nextFrameKeys[participantId] > referenceKey)
            {
                referenceKey = _nextFrameKeys[participantId];
            }
        }

        if (referenceKey == long.MinValue)
        {
            return;
        }

        for (var offset = 1; _pendingDropNextRequests > 0; offset++)
        {
            // The checked addition makes a key past long.MaxValue throw instead of wrapping
            // around.
            _explicitDropKeys.Add(checked(referenceKey + offset));
            _pendingDropNextRequests--;
        }
    }

    private bool ShouldDropFrameLocked(long frameKey)
    {
        return frameKey <= _dropThroughKeyInclusive || _explicitDropKeys.Contains(frameKey);
    }

    private void CountCoordinatedDropLocked(long frameKey)
    {
        if (_countedDropKeys.Add(frameKey))
        {
            _droppedFrames++;
        }
    }

    private void CleanupResolvedDropKeysLocked()
    {
        if (_explicitDropKeys.Count == 0 && _countedDropKeys.Count == 0)
        {
            return;
        }

        // The floor is the lowest last-decided key among active participants; every key at or
        // below it has been decided by all of them.
        long floor = long.MaxValue;
        var hasActiveParticipant = false;
        for (var participantId = 0; participantId < ParticipantCount; participantId++)
        {
            if (_isEos[participantId])
            {
                continue;
            }

            hasActiveParticipant = true;
            var lastDecidedKey = _lastDecidedKeys[participantId];
            if (lastDecidedKey < floor)
            {
                floor = lastDecidedKey;
            }
        }

        // With every participant at end of stream, both sets are emptied.
        if (!hasActiveParticipant)
        {
            _explicitDropKeys.Clear();
            _countedDropKeys.Clear();
            return;
        }

        _explicitDropKeys.RemoveWhere(key => key <= floor);
        _countedDropKeys.RemoveWhere(key => key <= floor);
    }

    private bool RequestStopAllLocked(string reason)
    {
        // Returns true only for the call that first sets the stop.
        if (_stopRequested)
        {
            return false;
        }

        _stopRequested = true;
        return true;
    }

    /// <summary>
    /// The 100 ms timeout makes waiters recheck cancellation and state even when no pulse arrives.
    /// </summary>
    private void WaitForStateChangeLocked(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Monitor.Wait(_gate, 100);
    }

    private void ValidateParticipant(int participantId)
    {
        if ((uint)participantId >= (uint)ParticipantCount)
        {
            throw new ArgumentOutOfRangeException(nameof(participantId));
        }
    }
}
