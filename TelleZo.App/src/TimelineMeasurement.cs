/*
 * Tracks a time span measured from a fixed anchor. The end follows Move until Fix sets it for the
 * last time. Caption formats the absolute length as mm:ss, or hh:mm:ss from an hour up.
 */
using System;

namespace TelleZo.App;

public sealed class TimelineMeasurement
{
    public TimelineMeasurement(double anchorSeconds) { AnchorSeconds = anchorSeconds; EndSeconds = anchorSeconds; }
    public double AnchorSeconds { get; }
    public double EndSeconds { get; private set; }
    public bool IsFixed { get; private set; }
    public double DurationSeconds => EndSeconds - AnchorSeconds;
    public void Move(double seconds) { if (!IsFixed && double.IsFinite(seconds)) EndSeconds = seconds; }
    public void Fix(double seconds) { Move(seconds); IsFixed = true; }
    /// <summary>
    /// A value of -3725.4 s gives "-01:02:05". No minus sign is shown when the span is under one
    /// second.
    /// </summary>
    public string Caption { get { var total = (long)Math.Floor(Math.Abs(DurationSeconds) + .000000001); var value = total >= 3600 ? $"{total / 3600:00}:{(total / 60) % 60:00}:{total % 60:00}" : $"{total / 60:00}:{total % 60:00}"; return DurationSeconds < 0 && total > 0 ? "-" + value : value; } }
}
