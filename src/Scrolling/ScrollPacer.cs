namespace CalsaZa.Core.Scrolling;

/// <summary>
/// The engine's own scroll-and-settle pacer. It decides when a scroll turn may be
/// sent, when a page has settled, how many notches a turn carries, and when the page has reached
/// the bottom or the pacer should wait; convergence, ceilings and escalation stay engine-internal.
/// </summary>
public sealed class ScrollPacer
{
    public const int TargetStepPx = 135;
    public const int MaxNotches = 8;
    public const int AdaptSteps = 3;
    public const int BottomSteps = 3;
    public const int UnproductiveSteps = 3;

    public static readonly TimeSpan MinPause = TimeSpan.FromMilliseconds(40);
    public static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(40);
    public static readonly TimeSpan NoMotionAfter = TimeSpan.FromMilliseconds(300);
    public static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(800);
    public static readonly TimeSpan Attribution = TimeSpan.FromMilliseconds(300);
    public static readonly TimeSpan Hold = TimeSpan.FromMilliseconds(1000);

    public int Notches { get; private set; } = 1;
    public bool InjectionProven { get; private set; }
    public bool IsWaiting { get; private set; }
    /// <summary>
    /// Stays true after a ShouldSend call that passed eligible false, since _eligible changes only
    /// there; it also reads true before the first such call is made.
    /// </summary>
    public bool Waiting => IsWaiting || !_eligible;
    public bool AtBottom { get; private set; }
    internal int ZeroRun { get; private set; }
    internal int Unproductive { get; private set; }

    private TimeSpan _holdUntil = TimeSpan.MinValue;
    private bool _eligible = true;
    private TimeSpan? _lastBurst;
    private int _injectedSteps;

    /// <summary>Settle at <paramref name="now"/>, burst at <paramref name="burst"/> and the last
    /// arrival (or <c>null</c> when nothing moved since the burst). The engine's own timings —
    /// named CONSTANTS, not user-tunable at all — and it reports back only.</summary>
    public static SettleState Settle(TimeSpan now, TimeSpan burst, TimeSpan? lastArrival)
    {
        if (now - burst < MinPause)
        {
            return SettleState.Pending;
        }

        // Only an arrival strictly after the burst counts as motion; one at or before it is
        // treated as no motion at all.
        var any = lastArrival is TimeSpan t && t > burst;
        // Settled is tested before NoMotion and TimedOut. With a burst at 0 ms and an arrival at
        // 100 ms, now = 130 ms is Pending, and now = 140 ms is Settled.
        if (any && now - lastArrival!.Value >= Quiet)
        {
            return SettleState.Settled;
        }

        if (!any && now - burst >= NoMotionAfter)
        {
            return SettleState.NoMotion;
        }

        // With motion still arriving, this gives TimedOut from 800 ms after the burst; before
        // that, Pending.
        return now - burst >= Timeout ? SettleState.TimedOut : SettleState.Pending;
    }

    /// <summary>True when a turn may be sent at <paramref name="now"/>. Waiting, at the bottom,
    /// an active user hold, or less than <see cref="MinPause"/> since the last burst blocks it.</summary>
    public bool ShouldSend(TimeSpan now, bool eligible)
    {
        _eligible = eligible;
        return eligible && !IsWaiting && !AtBottom && now >= _holdUntil
            && (_lastBurst is not { } burst || now - burst >= MinPause);
    }

    public void Sent(TimeSpan now) => _lastBurst = now;

    /// <summary>Records one attempt's outcome and dy; caps the path at
    /// <see cref="UnproductiveSteps"/> consecutive unproductive attempts and sets
    /// <see cref="AtBottom"/> at <see cref="BottomSteps"/> consecutive zeros once an injected
    /// movement is already proven.</summary>
    public void Injected(StepOutcome outcome, int dy)
    {
        _injectedSteps++;
        switch (outcome)
        {
            case StepOutcome.Moved:
                InjectionProven = true;
                ZeroRun = 0;
                Unproductive = 0;
                // _injectedSteps counts every outcome and is never reset, even by UserMoved, so
                // only the first three attempts can adapt, whatever their outcome.
                if (_injectedSteps <= AdaptSteps && dy > 0)
                {
                    // Rescales to about 135 px per turn. At 1 notch, dy = 45 px per notch gives
                    // 135 / 45 = 3 notches. Math.Round rounds halves to even, and a result of 0 is
                    // clamped up to 1.
                    Notches = Math.Clamp((int)Math.Round(TargetStepPx / (dy / (double)Notches)), 1, MaxNotches);
                }
                break;
            case StepOutcome.Zero:
                Unproductive++;
                // Zeros before any proven move count only as unproductive, so a page that never
                // moved ends up waiting rather than at the bottom.
                if (InjectionProven)
                {
                    ZeroRun++;
                    if (ZeroRun >= BottomSteps)
                    {
                        AtBottom = true;
                    }
                }
                break;
            // Any other outcome breaks the zero run, so bottom needs three consecutive zeros.
            default:
                ZeroRun = 0;
                Unproductive++;
                break;
        }

        // A third proven zero sets AtBottom and skips waiting.
        if (!AtBottom && Unproductive >= UnproductiveSteps)
        {
            IsWaiting = true;
        }
    }

    /// <summary>True when <paramref name="arrival"/> falls within the attribution window after
    /// the last scroller-sent burst — the scroller's own movement, never the user's.</summary>
    public bool IsInjectedMotion(TimeSpan arrival) =>
        _lastBurst is TimeSpan burst && arrival >= burst && arrival - burst <= Attribution;

    /// <summary>A user wheel/touch moved the page at <paramref name="arrival"/>: pause for
    /// <see cref="Hold"/>, reset the attempt counters, and resume after the hold ends.</summary>
    public void UserMoved(TimeSpan arrival)
    {
        // The hold only ever extends; an earlier arrival never shortens it.
        if (arrival + Hold > _holdUntil)
        {
            _holdUntil = arrival + Hold;
        }

        // AtBottom is left as it is, so a user move does not resume a pacer that reached the
        // bottom.
        IsWaiting = false;
        ZeroRun = 0;
        Unproductive = 0;
    }
}
