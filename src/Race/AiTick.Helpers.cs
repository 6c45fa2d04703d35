/*
 * Measures each car's size once, builds and caches one track model per spline, and logs summaries
 * of both. TrackFor returns a cached model at once; otherwise it names the new model from the
 * game's AI track paths, attaches a speed profile and a surface scan, and logs its widths and
 * corners. The first model built becomes the primary track, which Finish names when a car has no
 * track of its own. Avg, Min and Max only feed these log lines.
 */
using System;
using BetterAI.Track;
using CircuitSuperstars;
using UnityEngine;
using System.Linq;

namespace BetterAI.Race;

partial class AiTick
{
    // ---------- Measurement and diagnostics ----------

    static void Measure(CarState car, Component automobile)
    {
        // Set before the null check and the try, so the car counts as measured even with no
        // automobile or a failed measurement.
        car.Measured = true;
        if (automobile == null) return;
        try
        {
            var (l, w, n) = CarDims.Measure(automobile);
            // Accepted only from at least one collider, with length above width, 1.5 to 20 m long
            // and 0.8 to 4 m wide; otherwise the car's current size stays, so 4.6 x 1.9 is taken
            // and 1.9 x 4.6 is not.
            if (n > 0 && l > w && l > 1.5f && l < 20f && w > 0.8f && w < 4f)
            {
                car.Length = l; 
                car.Width = w;
            }
            Plugin.Logger.LogInfo($"Car {car.Id[..Math.Min(8, car.Id.Length)]} '{automobile.gameObject.name}': measured {l:0.00} x {w:0.00} m " +
                                  $"from {n} colliders, using {car.Length:0.00} x {car.Width:0.00} m");
        }
        catch (Exception e) { Plugin.Logger.LogWarning($"Car {car.Id} could not be measured, using default size: {e.Message}"); }
    }


    /// <summary>
    /// Avg gives 0 for an empty array; Min and Max then give float.MaxValue and float.MinValue.
    /// </summary>
    static float Avg(float[] a) { float s = 0; foreach (var v in a) s += v; return a.Length > 0 ? s / a.Length : 0f; }
    static float Min(float[] a) { float m = float.MaxValue; foreach (var v in a) m = Mathf.Min(m, v); return m; }
    static float Max(float[] a) { float m = float.MinValue; foreach (var v in a) m = Mathf.Max(m, v); return m; }

    /// The model for a path, built on first sight and kept. The primary path is the first one seen,
    /// which for this game is the race track.
    static TrackModel TrackFor(CCRSpline2D spline)
    {
        // Keyed by the native pointer, so every wrapper object for the same spline maps to one
        // model.
        if (Tracks.TryGetValue(spline.Pointer, out var t)) return t;
        string name = "unnamed path";
        var paths = AITrackDataManager.Instance?.Paths;
        if (paths != null)
            foreach (var p in paths)
                if (p != null && p.Pointer != IntPtr.Zero && p.Spline != null && p.Spline.Pointer == spline.Pointer) { name = p.name; break; }
        t = new TrackModel(name, spline);
        t.Profile = new SpeedProfile(t);
        // Cached before the scan, so a failed scan still leaves a usable model on the path's width
        // channels and is not retried.
        Tracks[spline.Pointer] = t;
        if (_primary == null) _primary = t;
        try
        {
            t.Scan = new SurfaceScan(t);
            if (t.Scan.ZoneSummary.Length > 0) Plugin.Logger.LogInfo($"Penalty zones '{name}':{t.Scan.ZoneSummary}");
            Plugin.Logger.LogInfo($"Surface scan '{name}': {t.Scan.Rows} rows in {t.Scan.Millis} ms, {t.Scan.RowsWithoutRoad} rows without road at the line, " +
                                  $"{t.Scan.PenaltyZones} penalty zones, road L {Avg(t.Scan.RoadLeft):0.0} R {Avg(t.Scan.RoadRight):0.0} m, " +
                                  $"kerb L {Avg(t.Scan.KerbLeft):0.0} R {Avg(t.Scan.KerbRight):0.0} m (means); " +
                                  $"surfaces hit: {string.Join(", ", t.Scan.Histogram.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} x{kv.Value}"))}");
        }
        catch (Exception e) { Plugin.Logger.LogWarning($"Surface scan '{name}' failed, using the path's width channels: {e.Message}"); }
        Plugin.Logger.LogInfo($"Track model '{name}': {t.Length:0} m, {(t.Closed ? "closed" : "open")}, {spline.NumPoints} control points, run-in cut {t.RunInLength:0} m, " +
                              $"left width {Min(t.LeftWidth):0.0}..{Max(t.LeftWidth):0.0}, right width {Min(t.RightWidth):0.0}..{Max(t.RightWidth):0.0}, " +
                              $"{t.Corners.Count} corners: {string.Join("; ", t.Corners)}");
        return t;
    }
}
