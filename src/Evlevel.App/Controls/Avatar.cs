/*
 * Draws a round avatar of Size by Size: a fetched image clipped to a circle, or else initials on a
 * coloured disc, with an optional presence dot. Setting Url clears the current picture and starts
 * Load, which gets the shared bitmap from RemoteImage.Fetch. Setting NameText or Presence only
 * redraws, while setting Size re-measures.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Evlevel.App.Ui;

namespace Evlevel.App.Controls;

/// <summary>
/// A round picture: the image at Url, else the initials of NameText on a colour picked from the
/// name; with a presence dot at the bottom right when Presence is set.
/// </summary>
public sealed class Avatar : Control
{
    private static readonly Color[] Palette = "#E57373 #F06292 #BA68C8 #7986CB #4FC3F7 #4DB6AC #81C784 #FFB74D #A1887F #90A4AE"
        .Split(' ').Select(Color.Parse).ToArray();

    private Bitmap? image;

    public string? NameText { get; set { field = value; InvalidateVisual(); } }
    public double Size { get; set { field = value; InvalidateMeasure(); } } = 24;
    /// <summary>online / active, away, offline, or null for no dot.</summary>
    public string? Presence { get; set { field = value; InvalidateVisual(); } }

    public string? Url
    {
        get;
        set
        {
            field = value;
            image = null;
            InvalidateVisual();
            if (value is { Length: > 0 } url) _ = Load(url);
        }
    }

    private async Task Load(string url)
    {
        var b = await RemoteImage.Fetch(url);
        // A slower fetch for an earlier address must not replace the newer one. A null result
        // leaves the initials showing.
        if (url != Url) return;
        image = b;
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size availableSize) => new(Size, Size);

    public override void Render(DrawingContext context)
    {
        var r = new Rect(0, 0, Size, Size);
        if (image is not null)
        {
            using (context.PushGeometryClip(new EllipseGeometry(r))) context.DrawImage(image, r);
        }
        else
        {
            var name = NameText ?? "";
            // The hash folds each character as h*31+c, masked to 24 bits so it stays non-negative.
            // The same name always picks the same one of ten colours, and an empty name picks the
            // first.
            context.DrawEllipse(new SolidColorBrush(Palette[name.Aggregate(0, (h, c) => (h * 31 + c) & 0xFFFFFF) % Palette.Length]), null, r);
            // The first letters of up to two words are used, so "ada king lovelace" gives "AK". A
            // name with no words shows "?".
            var initials = string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));
            var text = new FormattedText(initials.Length > 0 ? initials : "?", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily.Default, weight: FontWeight.SemiBold), Size * 0.4, Brushes.White);
            context.DrawText(text, new Point((Size - text.Width) / 2, (Size - text.Height) / 2));
        }

        if (Presence is null) return;
        // The dot is 32% of the size, 7.68 for 24, in the bottom-right corner. A ring of the Bg
        // brush, widened by at least 1, separates it from the picture.
        var d = Size * 0.32;
        var dot = new Rect(Size - d, Size - d, d, d);
        context.DrawEllipse(UiKit.Brush("Bg"), null, dot.Inflate(Math.Max(1, d / 5)));
        // Any other presence string draws only the ring. Offline is a hollow outline rather than a
        // filled dot.
        switch (Presence)
        {
            case "online" or "active": context.DrawEllipse(UiKit.Brush("Ok"), null, dot); break;
            case "away": context.DrawEllipse(UiKit.Brush("Warn"), null, dot); break;
            case "offline": context.DrawEllipse(null, new Pen(UiKit.Brush("Text4"), Math.Max(1, d / 5)), dot.Deflate(d / 10)); break;
        }
    }
}
