/*
 * Learns corner speeds from cars driving alone at Fast mode. Sample and SampleBrake add speeds and
 * brake use to 2 m bins along the track, counting only free-air cars past the warm-up.
 * MaybeDerive, at most every five seconds, rebuilds every corner from those bins: the lowest speed
 * and where it falls, the braking point found by walking back from it, and the grip and
 * deceleration implied. The medians over learned corners give track-wide grip and deceleration. A
 * corner stays unknown while any bin it needs holds fewer than three samples.
 */
using System.Collections.Generic;
using UnityEngine;
using BetterAI.Track;

namespace BetterAI.Race;

/// <summary>
/// The speed each corner is driven at, learned from cars that are driving unaided: the minimum
/// speed and where it is reached, the braking point and speed before it, and the lateral grip
/// and deceleration these imply.
/// </summary>
sealed class SpeedProfile {
    /// <summary>
    /// Bins = ceil(length / 2), so a 1001 m track has 501 bins.
    /// </summary>
    public const float BinSize = 2f;
    public const int MinSamples = 3;
    /// <summary>
    /// Metres a car must have travelled before it is sampled.
    /// </summary>
    public const float WarmUp = 400f;
    /// <summary>Drop from the braking speed to the corner's minimum below which the corner is taken flat.</summary>
    public const float FlatDrop = 2f;
    /// <summary>Drop below which a corner may be a lift rather than a brake point.</summary>
    public const float LiftDrop = 8f;
    /// <summary>Free-air brake share in a braking zone at or above this is a brake point, not a lift.</summary>
    public const float LiftBrakeShare = 0.10f;
    /// <summary>Peak deceleration at or above which a corner is never treated as a lift.</summary>
    public const float LiftPeakDeceleration = 6f;
    /// <summary>
    /// Brake samples a braking zone needs before its brake share is given and a lift can be called.
    /// </summary>
    public const int LiftMinSamples = 20;
    /// <summary>Minimum gap to the car ahead for a bin to be sampled.</summary>
    public const float FreeGap = 25f;
    /// <summary>How far from the centre line a car may be and still be sampled.</summary>
    public const float FreeLine = 3f;
    /// <summary>
    /// Seconds of Time.time between derivations.
    /// </summary>
    const float DeriveEvery = 5f;

    readonly TrackModel _track;
    /// <summary>
    /// Speed sum and sample count for each bin; their ratio is the bin's mean speed.
    /// </summary>
    readonly float[] _sum;
    readonly int[] _count;
    /// <summary>
    /// Brake samples per bin, and how many of them had the brake on.
    /// </summary>
    readonly int[] _brakeSamples;
    readonly int[] _brakeOn;
    public readonly int Bins;
    /// <summary>
    /// Indexed like track.Corners.
    /// </summary>
    public readonly CornerSpeed[] Corners;

    /// <summary>Median lateral acceleration over the learned corners (m/s²).</summary>
    public float LateralGrip;
    /// <summary>Median braking deceleration over the learned corners (m/s²).</summary>
    public float Deceleration;

    float _nextDerive;
    readonly List<float> _scratch = new();

    public SpeedProfile(TrackModel track) {
        _track = track;
        Bins = Mathf.CeilToInt(track.Length / BinSize);
        _sum = new float[Bins];
        _count = new int[Bins];
        _brakeSamples = new int[Bins];
        _brakeOn = new int[Bins];
        Corners = new CornerSpeed[track.Corners.Count];
        for (var i = 0; i < Corners.Length; i++) Corners[i].Corner = track.Corners[i];
    }

    /// <summary>
    /// Clamped so every s maps to a valid bin.
    /// </summary>
    int Bin(float s) => Mathf.Clamp((int)(_track.WrapS(s) / BinSize), 0, Bins - 1);

    /// <summary>The profiled speed at a point, or NaN where the track has not been covered enough.</summary>
    public float SpeedAt(float s) {
        int index = Bin(s);
        if (_count[index] < MinSamples) return float.NaN;
        float sum = 0;
        int n = 0;
        for (int d = -1; d <= 1; d++) {
            int i = _track.Closed ? (index + d + Bins) % Bins : index + d;
            if (i >= 0 && i < Bins && _count[i] >= MinSamples) {
                sum += _sum[i] / _count[i];
                n++;
            }
        }
        return sum / n;
    }

    /// <summary>Fraction of the track's bins that hold enough samples.</summary>
    public float Coverage {
        get {
            int seen = 0;
            for (int i = 0; i < Bins; i++) if (_count[i] >= MinSamples) seen++;
            return seen / (float)Bins;
        }
    }

    public void Sample(CarState car) {
        if (car.Mode != CircuitSuperstars.RacerAiMode.Fast || car.Finished || !car.OnTrack
                || car.Speed < 3f || car.Travelled < WarmUp)
            return;
        // Only free air counts: at least 25 m to the car ahead, nobody alongside, within 3 m of
        // the centre line.
        if (car.GapAhead < FreeGap || car.AlongsideCars.Count > 0 || Mathf.Abs(car.D) > FreeLine) return;
        int index = Bin(car.S);
        _sum[index] += car.Speed;
        _count[index]++;
    }

    public void SampleBrake(CarState car, float brake) {
        if (car.Mode != CircuitSuperstars.RacerAiMode.Fast || car.Finished || !car.OnTrack
                || car.Speed < 3f || car.Travelled < WarmUp)
            return;
        if (car.GapAhead < FreeGap || car.AlongsideCars.Count > 0 || Mathf.Abs(car.D) > FreeLine) return;
        int index = Bin(car.S);
        _brakeSamples[index]++;
        // Brake input above 0.05 counts as braking.
        if (brake > 0.05f) _brakeOn[index]++;
    }

    /// <summary>Re-reads the corners at most every few seconds.</summary>
    public void MaybeDerive() {
        if (Time.time < _nextDerive) return;
        _nextDerive = Time.time + DeriveEvery;
        Derive();
    }

    public void Derive() {
        for (var i = 0; i < Corners.Length; i++) Corners[i] = DeriveCorner(Corners[i].Corner);
        LateralGrip = Median(c => c.LateralGrip);
        Deceleration = Median(c => c.Deceleration);
    }

    /// <summary>The median over corners that have been learned, so one extreme sample cannot move a chassis constant.</summary>
    float Median(System.Func<CornerSpeed, float> f) {
        _scratch.Clear();
        foreach (CornerSpeed c in Corners) if (c.Known && f(c) > 0) _scratch.Add(f(c));
        if (_scratch.Count == 0) return 0;
        _scratch.Sort();
        return _scratch[_scratch.Count / 2];
    }

    CornerSpeed DeriveCorner(Corner c) {
        var spd = new CornerSpeed { Corner = c };
        // Wrapped on a closed track so a corner crossing the start line still gets a positive
        // length.
        float length = _track.Closed ? _track.WrapS(c.End - c.Start) : c.End - c.Start;

        float minimum = float.MaxValue, at = 0;
        for (float s = 0; s <= length; s += BinSize) {
            float v = SpeedAt(c.Start + s);
            // Any bin without enough samples leaves the whole corner unknown.
            if (float.IsNaN(v)) return spd;
            if (v < minimum) { minimum = v; at = _track.WrapS(c.Start + s); }
        }

        // Walk back from the minimum to the fastest point before it: that is where braking starts.
        float brakeAt = at, brakeSpeed = minimum;
        // Walks back up to 250 m. The walk stops once speed falls more than 1 m/s below the
        // highest seen, which is the end of the straight before the corner.
        for (float back = BinSize; back <= 250f; back += BinSize) {
            float v = SpeedAt(at - back);
            if (float.IsNaN(v)) return spd;
            if (v < brakeSpeed - 1f) break;
            if (v > brakeSpeed) {
                brakeSpeed = v;
                brakeAt = _track.WrapS(at - back);
            }
        }
        float zone = _track.Closed ? _track.WrapS(at - brakeAt) : at - brakeAt;

        spd.Known = true;
        spd.MinSpeed = minimum;
        spd.MinAt = at;
        // v²/r: 20 m/s on a 40 m minimum radius gives 10 m/s²; the radius is floored at 1 m.
        spd.LateralGrip = minimum * minimum / Mathf.Max(c.MinRadius, 1f);
        spd.Flat = brakeSpeed - minimum < FlatDrop;
        if (spd.Flat) {
            spd.BrakeAt = at;
            spd.BrakeSpeed = minimum;
            return spd;
        }
        spd.BrakeAt = brakeAt;
        spd.BrakeSpeed = brakeSpeed;

        int samples = 0, braking = 0;
        for (float s = 0; s <= zone; s += BinSize) {
            int i = Bin(brakeAt + s);
            samples += _brakeSamples[i];
            braking += _brakeOn[i];
        }
        // Every zone bin was already checked in the walk back, so only the sample count can make
        // the share NaN.
        spd.FreeBrakeShare = samples >= LiftMinSamples ? braking / (float)samples : float.NaN;
        // Braking from 50 to 20 m/s over 105 m gives (2500 − 400) / 210 = 10 m/s².
        spd.Deceleration = zone > 1f ? (brakeSpeed * brakeSpeed - minimum * minimum) / (2f * zone) : 0f;
        for (float s = 0; s + 4f <= zone; s += BinSize) {
            float v0 = SpeedAt(brakeAt + s);
            float v1 = SpeedAt(brakeAt + s + 4f);
            // Deceleration over each 4 m window, (v0² − v1²) / (2 * 4); the largest is kept.
            spd.PeakDeceleration = Mathf.Max(spd.PeakDeceleration, (v0 * v0 - v1 * v1) / 8f);
        }
        // A lift needs a drop under 8 m/s, a peak under 6 m/s², enough samples, and the brake on
        // in under 10% of them.
        spd.Lift = brakeSpeed - minimum < LiftDrop && spd.PeakDeceleration < LiftPeakDeceleration
            && samples >= LiftMinSamples && spd.FreeBrakeShare < LiftBrakeShare;
        return spd;
    }

    /// <summary>The learned speeds of a corner; false until that corner has been learned.</summary>
    public bool TryGet(Corner corner, out CornerSpeed result) {
        foreach (CornerSpeed c in Corners) {
            if (Mathf.Approximately(c.Corner.Start, corner.Start)) {
                result = c;
                return c.Known;
            }
        }
        result = default;
        return false;
    }
}
