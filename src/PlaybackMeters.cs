/*
 * Draws a live level meter from linear amplitudes, with one bar per stereo channel or a single bar
 * in mono. Each Update call converts both amplitudes to dBFS, advances each channel's peak hold
 * and clip latch, sets the automation help text that screen readers announce, and requests a
 * redraw. OnRender then lays out every row from the current width: a name badge, a trough of
 * segments, a peak marker and a numeric readout, with a shared dB scale below. Switching between
 * mono and stereo changes the control's height, so it triggers a new measure pass.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;

namespace Galvonix.RtpPlay;

/// <summary>
/// Vector bargraph with one bar per stereo channel, or a single bar for mono.
/// The 36 segments span -60..0 dBFS.
/// </summary>
public sealed class PlaybackMeters : FrameworkElement
{
    private const int SegmentCount = 36;
    private const double TrackHeight = 37, RowSpacing = 12, TrackLeft = 38, ReadoutWidth = 64, BadgeGap = 8;
    private static readonly Brush Trough = Paint("#121922"), Off = Paint("#343C48");
    private static readonly Brush Green = Paint("#42DA70"), Lime = Paint("#A5E536");
    private static readonly Brush Yellow = Paint("#FFCF38"), Red = Paint("#FF595E");
    private static readonly Brush Badge = Paint("#303B4C"), ClipBadge = Paint("#AC262F");
    private static readonly Brush Text = Paint("#EDF3FC"), Scale = Paint("#BAC6D9");
    private static readonly Pen Axis = new(Paint("#8999AF"), 1), PeakLine = new(Text, 1.5);
    private static readonly Typeface LabelFont = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    private static readonly Typeface ScaleFont = new("Segoe UI");
    private static readonly string[] ScaleLabels = ["−60", "−48", "−36", "−24", "−12", "0"];
    private sealed class Channel
    {
        /// <summary>
        /// Tick deadlines in milliseconds, compared against the now value passed to Update.
        /// </summary>
        private long holdUntil, clipUntil;
        public double Level { get; private set; } = -60;
        public double Peak { get; private set; } = -60;
        public bool Clipping { get; private set; }
        public string Readout => Clipping ? "CLIP" : Level <= -60 ? "≤ −60" : Level.ToString("0.0");
        public void Update(double amplitude, long now)
        {
            // An amplitude of 0.5 gives 20·log10(0.5) ≈ −6.0 dB. Zero, negative and NaN amplitudes
            // fail the > 0 test and become −60.
            double db = amplitude is > 0 ? 20 * Math.Log10(amplitude) : -60;
            Level = Math.Clamp(db, -60, 0);
            // A new high holds for 900 ms. After that, the peak falls 2.4 dB per Update call, not
            // per second, and never drops below the current level.
            if (Level >= Peak) { Peak = Level; holdUntil = now + 900; }
            else if (now >= holdUntil) Peak = Math.Max(Level, Peak - 2.4);
            // The clip flag stays latched for 1000 ms after the last near-full-scale amplitude.
            if (amplitude >= 0.99996) clipUntil = now + 1000;
            Clipping = now < clipUntil;
        }
        public void Reset() { Level = Peak = -60; holdUntil = clipUntil = 0; Clipping = false; }
    }
    private readonly Channel left = new(), right = new();
    private bool mono;
    public PlaybackMeters() => AutomationProperties.SetName(this, "Playback levels in dBFS");
    public void Update(double leftAmplitude, double rightAmplitude, bool isMono)
    {
        // A mode change clears both channels and re-measures, because the height depends on mono.
        if (mono != isMono) { mono = isMono; left.Reset(); right.Reset(); InvalidateMeasure(); }
        long now = Environment.TickCount64;
        // Both channels are always updated, although mono draws only the left one.
        left.Update(leftAmplitude, now); right.Update(rightAmplitude, now);
        string spoken = mono ? "Mono " + left.Readout : "Left " + left.Readout + ", right " + right.Readout;
        AutomationProperties.SetHelpText(this, spoken); InvalidateVisual();
    }
    public void Reset() { left.Reset(); right.Reset(); InvalidateVisual(); }
    /// <summary>
    /// An unconstrained width falls back to 420. The height is 37 + 49 + 26 = 112 in stereo and 63
    /// in mono.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(double.IsInfinity(availableSize.Width) ? 420 : availableSize.Width, TrackHeight + (mono ? 0 : 49) + 26);
    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        // For a width of 420, the track is 420 − 38 − 64 − 8 = 310 wide.
        double trackWidth = Math.Max(1, ActualWidth - TrackLeft - ReadoutWidth - BadgeGap);
        DrawChannel(drawing, left, mono ? "M" : "L", 0, trackWidth);
        if (!mono) DrawChannel(drawing, right, "R", 49, trackWidth);
        // The scale sits 12 below the last track. In stereo, 86 is the second row's top of 49 plus
        // its height of 37. The 5 px inset matches the segment area in DrawChannel.
        double y = (mono ? TrackHeight : 86) + RowSpacing, scaleLeft = TrackLeft + 5, scaleWidth = Math.Max(0, trackWidth - 10);
        drawing.DrawLine(Axis, new(scaleLeft, y), new(scaleLeft + scaleWidth, y));
        for (int index = 0; index < ScaleLabels.Length; index++)
        {
            // Six labels over a 300 px scale fall every 60 px, or every 12 dB.
            double x = scaleLeft + index * scaleWidth / (ScaleLabels.Length - 1);
            drawing.DrawLine(Axis, new(x, y), new(x, y + 4));
            DrawLabel(drawing, ScaleLabels[index], x, y + RowSpacing, Scale, 10, ScaleFont);
        }
    }
    private void DrawChannel(DrawingContext drawing, Channel channel, string name, double top, double trackWidth)
    {
        double textY = top + TrackHeight / 2, readoutX = TrackLeft + trackWidth + BadgeGap;
        drawing.DrawRoundedRectangle(Badge, null, new(0, textY - 15, 30, 30), 6, 6);
        DrawLabel(drawing, name, 15, textY, Text, 14, LabelFont);
        drawing.DrawRoundedRectangle(Trough, null, new(TrackLeft, top, trackWidth, TrackHeight), 7, 7);
        // With a 310 px track, each cell is 300 / 36 ≈ 8.33 px wide and each segment is 2 px
        // narrower, which leaves a gap.
        double left = TrackLeft + 5, cellWidth = Math.Max(0, trackWidth - 10) / SegmentCount, segmentWidth = Math.Max(0, cellWidth - 2);
        // A level of −30 lights ceil(30 × 36 / 60) = 18 segments. A level of 0 lights all 36.
        int lit = (int)Math.Ceiling((channel.Level + 60) * SegmentCount / 60.0);
        for (int segment = 0; segment < SegmentCount; segment++)
        {
            // This is the segment's upper edge in dB, in steps of 60 / 36 ≈ 1.67 dB. That edge
            // picks its color band.
            double db = -60 + (segment + 1) * 60.0 / SegmentCount;
            Brush brush = segment >= lit ? Off : db >= -3 ? Red : db >= -12 ? Yellow : db >= -25 ? Lime : Green;
            drawing.DrawRoundedRectangle(brush, null, new(left + segment * cellWidth, top + 5, segmentWidth, 27), 2, 2);
        }
        if (channel.Peak > -60)
        {
            // The peak marker uses the same inset, linear mapping as the segments.
            double x = left + Math.Max(0, trackWidth - 10) * (channel.Peak + 60) / 60;
            drawing.DrawLine(PeakLine, new(x, top + 3), new(x, top + TrackHeight - 3));
        }
        drawing.DrawRoundedRectangle(channel.Clipping ? ClipBadge : Badge, null, new(readoutX, textY - 14, ReadoutWidth, 28), 5, 5);
        DrawLabel(drawing, channel.Readout, readoutX + ReadoutWidth / 2, textY, Text, 13, LabelFont);
    }
    private void DrawLabel(DrawingContext drawing, string text, double x, double y, Brush brush, double size, Typeface font)
    {
        // PixelsPerDip keeps the text sharp on high-DPI displays. The text is centered on (x, y)
        // in the next line.
        FormattedText formatted = new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, font, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        drawing.DrawText(formatted, new(x - formatted.Width / 2, y - formatted.Height / 2));
    }
    private static Brush Paint(string color)
    {
        SolidColorBrush paint = new((Color)ColorConverter.ConvertFromString(color));
        // Freezing makes the shared static brushes immutable and usable from any thread.
        paint.Freeze(); return paint;
    }
}
