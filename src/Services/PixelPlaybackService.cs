using System.Windows.Threading;
using CueDirector.Models;

namespace CueDirector.Services;

/// <summary>
/// Drives per-strand pixel animation playback and routes its updates through
/// <see cref="PixelSacnOutputService"/>. Look state lives per strand: cue-driven state (<see cref="PixelLook"/>
/// from the cue timeline) plus a live-preview override (single-strand edits) that wins when
/// both exist.
///
/// Animation playback: each strand with a non-static mode (or an active fade) gets its own
/// <see cref="DispatcherTimer"/> that ticks at 30 Hz and writes the rendered DMX bytes through
/// the output service. When a static fade ends, the timer stops and the last frame is held.
/// Multiple strands animate independently — strand 1 scrolling doesn't affect strand 2's static colors.
/// </summary>
public sealed class PixelPlaybackService : IDisposable
{
    private readonly PixelSacnOutputService _output = new();
    private readonly Dictionary<Guid, DispatcherTimer> _timers = new();

    /// <summary>Look state that drives each strand — entries exist for every strand declared in
    /// settings, even if the value is null (no effect at the current cue position).</summary>
    private readonly Dictionary<Guid, PixelLook?> _cueState = new();
    private readonly Dictionary<Guid, PixelLook?> _liveState = new();

    public void Configure()
    {
        _output.Configure(App.Current.Settings.PixelStrands);
        // Stop timers for any strand that no longer exists in settings (deleted).
        var validIds = App.Current.Settings.PixelStrands.Select(s => s.Id).ToHashSet();
        // ToList snapshots the keys, because RefreshStrand removes entries from _timers through
        // StopTimer, which would break a live enumeration. A deleted strand no longer resolves, so
        // it gets blacked out.
        foreach (var id in _timers.Keys.Where(id => !validIds.Contains(id)).ToList())
            RefreshStrand(id);
    }

    /// <summary>True when a live-edit override exists for this strand — the cue-driven state still
    /// updates underneath, but the override is what gets sent to the wire until cleared.</summary>
    public bool HasLiveOverride(Guid strandId) =>
        _liveState.TryGetValue(strandId, out var look) && look != null;

    /// <summary>Recompute effective look per strand from a walked cue state and refresh. Strands
    /// not present in the dictionary are treated as "no effect" (black). With a live-edit override
    /// in place the cue state still updates underneath but the wire output reflects the override.</summary>
    public void ApplyCueState(Dictionary<Guid, PixelLook> effectiveState)
    {
        foreach (var strand in App.Current.Settings.PixelStrands)
        {
            // A strand missing from the walked state gets null, which blacks it out unless a live
            // override is set.
            effectiveState.TryGetValue(strand.Id, out var cueLook);
            _cueState[strand.Id] = cueLook;
            RefreshStrand(strand.Id);
        }
    }

    /// <summary>Apply a live-edit single-strand override. Wins over cue state until cleared. Pass
    /// null to clear the override and fall back to the cue state.</summary>
    public void SetLiveLook(Guid strandId, PixelLook? look)
    {
        _liveState[strandId] = look;
        RefreshStrand(strandId);
    }

    // ---- internals ----

    /// <summary>Resolve the effective look (live override if set, else cue), then either snap a
    /// static frame or start/restart the animation tick for this strand.</summary>
    private void RefreshStrand(Guid strandId)
    {
        // A stored null override counts as none and falls back to the cue look.
        var look = _liveState.TryGetValue(strandId, out var live) && live != null
            ? live : _cueState.GetValueOrDefault(strandId);

        // Stop first so an earlier timer for this strand can't keep sending over the new look;
        // this keeps at most one timer per strand.
        StopTimer(strandId);
        var strand = App.Current.Settings.PixelStrands.FirstOrDefault(s => s.Id == strandId);

        if (strand == null || look == null)
        {
            _output.BlackoutStrand(strandId);
            return;
        }

        bool animated = PixelEffectRenderer.IsAnimated(look.Mode);
        // A zero or negative duration counts as no fade, which also keeps the fade division in the
        // tick from dividing by zero.
        bool fading = look.FadeDirection != DimmerFadeDirection.None && look.FadeDurationSeconds > 0;

        if (!animated && !fading)
        {
            _output.SendStrand(strandId, PixelEffectRenderer.Render(strand, look, 0.0));
            return;
        }

        // Animated and/or fading: per-strand timer renders each tick and scales brightness by the
        // fade envelope. A static fade stops once complete; an animation keeps running.
        const double TickSeconds = 1.0 / 30.0;
        // Each refresh restarts the clock, so reapplying a look restarts both its animation and
        // its fade.
        var animStart = DateTime.UtcNow;
        var animTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(TickSeconds) };
        animTimer.Tick += (_, _) =>
        {
            double elapsed = (DateTime.UtcNow - animStart).TotalSeconds;
            bool done = fading && elapsed >= look.FadeDurationSeconds;
            var buf = PixelEffectRenderer.Render(strand, look, elapsed);
            if (fading)
            {
                // Clamp to 1.0 once done so brightness never overshoots. Example: a 2 s fade at
                // 0.5 s elapsed gives t = 0.25, so brightness is 0.25 for FadeUp and 0.75 for
                // FadeDown.
                double t = done ? 1.0 : elapsed / look.FadeDurationSeconds;
                double brightness = look.FadeDirection == DimmerFadeDirection.FadeUp ? t : 1.0 - t;
                PixelEffectRenderer.ApplyBrightness(buf, brightness);
            }

            // FadeDown to black: blackout + stop, otherwise the animation timer would keep
            // running into a black-painted strand.
            if (done && look.FadeDirection == DimmerFadeDirection.FadeDown)
            {
                _output.BlackoutStrand(strandId);
                StopTimer(strandId);
                return;
            }

            _output.SendStrand(strandId, buf);
            // A static look stops after its final fade frame and holds it; an animated one keeps
            // ticking, at full level after a FadeUp.
            if (!animated && (!fading || done)) StopTimer(strandId);
        };
        _timers[strandId] = animTimer;
        animTimer.Start();
    }

    private void StopTimer(Guid strandId)
    {
        if (_timers.TryGetValue(strandId, out var t))
        {
            t.Stop();
            _timers.Remove(strandId);
        }
    }

    public void Dispose()
    {
        foreach (var t in _timers.Values) t.Stop();
        _timers.Clear();
        _output.Dispose();
    }
}
