using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Evlevel.App.Ui;

namespace Evlevel.App.Controls;

/// <summary>
/// An image loaded from a URL (or a local path) in the background, drawn like Image with Stretch;
/// Failed is raised on the UI thread when it can't be had.
/// </summary>
public sealed class RemoteImage : Control
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly ConcurrentDictionary<string, Task<Bitmap?>> Cache = new();

    private Bitmap? image;

    public event EventHandler? Failed;

    public Stretch Stretch { get; set { field = value; InvalidateMeasure(); } } = Stretch.Uniform;

    public string? Url
    {
        get;
        set
        {
            field = value;
            image = null;
            InvalidateMeasure();
            if (value is { Length: > 0 } url) _ = Load(url);
        }
    }

    private async Task Load(string url)
    {
        var b = await Fetch(url);
        if (url != Url) return;
        if (b is null) { Failed?.Invoke(this, EventArgs.Empty); return; }
        image = b;
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>The decoded image, shared by every control that shows the same address; null on any failure, which is not kept.</summary>
    internal static Task<Bitmap?> Fetch(string url) => Cache.GetOrAdd(url, async u =>
    {
        try
        {
            var bytes = Uri.TryCreate(u, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"
                ? await Http.GetByteArrayAsync(uri)
                : await File.ReadAllBytesAsync(uri?.IsFile == true ? uri.LocalPath : u);
            return new Bitmap(new MemoryStream(bytes));
        }
        catch
        {
            Cache.TryRemove(u, out _);
            return null;
        }
    });

    protected override Size MeasureOverride(Size availableSize) =>
        image is null ? default : Stretch.CalculateSize(availableSize, image.Size);

    protected override Size ArrangeOverride(Size finalSize) =>
        image is null ? finalSize : Stretch.CalculateSize(finalSize, image.Size);

    public override void Render(DrawingContext context)
    {
        var view = new Rect(Bounds.Size);
        if (image is null) { context.FillRectangle(UiKit.Brush("Surface2"), view); return; }
        var scale = Stretch.CalculateScaling(Bounds.Size, image.Size);
        var dest = view.CenterRect(new Rect(image.Size * scale)).Intersect(view);
        var source = new Rect(image.Size).CenterRect(new Rect(dest.Size / scale));
        context.DrawImage(image, source, dest);
    }
}
