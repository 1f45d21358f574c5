/*
 * Converts between pen input and InkML-style data. Capture builds one InkML trace from device
 * samples, shifted to the bounding box's top-left, and returns the XML with the box size and
 * position. ReplayPoints reads a channel-and-trace JSON form, converts the times to milliseconds
 * and normalizes pressure. It then merges all traces into one timeline that starts at zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace XHwp.Core;

/// <summary>펜 표본에서 InkML을 만들고, 잉크 채널 데이터에서 재생 표본을 만든다.</summary>
public static class CoreWordInk
{
    /// <summary>필드 이름으로 채널을 찾는다.</summary>
    public static IReadOnlyList<ReplayPoint> ReplayPoints(JsonNode ink)
    {
        // A missing or non-array channel list becomes empty, and the check below then throws.
        var channels = ink["channels"] as JsonArray is { } raw ? raw.OfType<JsonObject>().ToArray() : [];
        // This returns the first channel with the exact name, or -1 if there is none.
        int Index(string name) => Array.FindIndex(channels, c => c["name"]?.ToString() == name);
        // Only the F channel is optional.
        int xChannel = Index("X"), yChannel = Index("Y"), timestampChannel = Index("T"), force = Index("F");
        if (xChannel < 0 || yChannel < 0 || timestampChannel < 0) throw new ArgumentException("시각 채널이 없어 재생할 수 없습니다.");
        // This is the factor to milliseconds, and missing units count as ms. For example, 2.5 in
        // "s" becomes 2500.
        double ms = channels[timestampChannel]["units"]?.ToString() switch { null or "ms" => 1, "s" => 1000, "us" => 0.001, _ => throw new ArgumentException("재생할 수 없는 시각 단위입니다.") };
        var replay = new List<ReplayPoint>();
        foreach (var trace in (ink["traces"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            // Time order is enforced only inside each trace, so a later trace may start earlier
            // than an earlier one ended.
            double last = double.NegativeInfinity;
            foreach (var sample in (trace["samples"] as JsonArray ?? new JsonArray()).OfType<JsonArray>())
            {
                // Every sample must hold one value per declared channel, in channel order.
                if (sample.Count != channels.Length) throw new ArgumentException("잉크 채널 수가 맞지 않습니다.");
                double timestamp = sample[timestampChannel].GetValue<double>() * ms;
                if (!double.IsFinite(timestamp) || timestamp < last) throw new ArgumentException("스트로크 시각이 순서대로 기록되지 않았습니다.");
                last = timestamp;
                double? pressure = null;
                // Pressure is set only when F has both min and max and max > min. For example, min
                // 0, max 1024 and 512 give 0.5, and 2000 clamps to 1.
                if (force >= 0 && channels[force]["min"] is { } lower && channels[force]["max"] is { } upper && upper.GetValue<double>() > lower.GetValue<double>())
                    pressure = Math.Clamp((sample[force].GetValue<double>() - lower.GetValue<double>()) / (upper.GetValue<double>() - lower.GetValue<double>()), 0, 1);
                replay.Add(new(trace["id"].ToString(), sample[xChannel].GetValue<double>(), sample[yChannel].GetValue<double>(), pressure, timestamp));
            }
        }
        if (replay.Count == 0) throw new ArgumentException("잉크 표본이 없습니다.");
        double start = replay.Min(p => p.Milliseconds);
        // Merged samples are sorted by time and shifted so the earliest is 0. For example, 1500
        // and 1520 become 0 and 20, and ties keep input order.
        return replay.OrderBy(p => p.Milliseconds).Select(p => p with { Milliseconds = p.Milliseconds - start }).ToArray();
    }

    public readonly record struct Sample(int X, int Y, float? Pressure, ulong Timestamp);
    public readonly record struct ReplayPoint(string TraceId, double X, double Y, double? Pressure, double Milliseconds);

    public static JsonObject Capture(IReadOnlyList<Sample> samples)
    {
        if (samples.Count == 0) throw new ArgumentException("잉크 표본이 없습니다.");
        // If any sample has pressure, the F channel is written and every sample must then have
        // finite pressure in [0,1].
        bool force = samples.Any(s => s.Pressure != null);
        if (force && !samples.All(s => s.Pressure is >= 0 and <= 1 && float.IsFinite(s.Pressure.Value))) throw new ArgumentException("압력 표본이 누락되었거나 범위를 벗어났습니다.");
        // The bounding box origin becomes (0,0) for the written points.
        int left = samples.Min(s => s.X), top = samples.Min(s => s.Y);
        int right = samples.Max(s => s.X), bottom = samples.Max(s => s.Y);
        XNamespace ns = "http://www.w3.org/2003/InkML";
        var format = new XElement(ns + "traceFormat",
            new XElement(ns + "channel", new XAttribute("name", "X"), new XAttribute("units", "dev")),
            new XElement(ns + "channel", new XAttribute("name", "Y"), new XAttribute("units", "dev")));
        if (force) format.Add(new XElement(ns + "channel", new XAttribute("name", "F"), new XAttribute("min", "0"), new XAttribute("max", "1")));
        format.Add(new XElement(ns + "channel", new XAttribute("name", "T"), new XAttribute("units", "ms")));
        // Values follow the channel order X Y [F] T. Timestamp is divided by 1000 for the ms
        // channel, so 1500 becomes "1.5".
        string points = string.Join(", ", samples.Select(s => $"{s.X - left} {s.Y - top} {(force ? Number(s.Pressure!.Value) + " " : "")}{Number(s.Timestamp / 1000.0)}"));
        var document = new XElement(ns + "ink", format,
            new XElement(ns + "trace", new XAttribute(XNamespace.Xml + "id", "stroke-1"), points));
        // Width and height are at least 1, so a single point or a straight line still has a
        // nonzero extent.
        return new()
        {
            ["Xml"] = document.ToString(SaveOptions.DisableFormatting), ["Width"] = Math.Max(1, right - left), ["Height"] = Math.Max(1, bottom - top), ["Left"] = left, ["Top"] = top
        };
    }

    /// <summary>
    /// The "R" format with the invariant culture gives round-trippable text with a '.' decimal
    /// separator in any locale.
    /// </summary>
    internal static string Number(double n) => n.ToString("R", CultureInfo.InvariantCulture);
}
