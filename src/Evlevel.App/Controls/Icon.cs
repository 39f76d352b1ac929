using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace Evlevel.App.Controls;

/// <summary>
/// A named glyph of Size × Size in the inherited Foreground. The art is missing, so every kind draws
/// the same blank placeholder: a thin rounded square.
/// </summary>
public sealed class Icon : Control
{
    public static readonly StyledProperty<string?> KindProperty = AvaloniaProperty.Register<Icon, string?>(nameof(Kind));
    public static readonly StyledProperty<double> SizeProperty = AvaloniaProperty.Register<Icon, double>(nameof(Size), 16);
    // Inherited, so an icon inside a button follows the button's foreground.
    public static readonly StyledProperty<IBrush?> ForegroundProperty = TextElement.ForegroundProperty.AddOwner<Icon>();

    static Icon()
    {
        AffectsRender<Icon>(KindProperty, SizeProperty, ForegroundProperty);
        AffectsMeasure<Icon>(SizeProperty);
    }

    public string? Kind { get => GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public double Size { get => GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
    public IBrush? Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    protected override Size MeasureOverride(Size availableSize) => new(Size, Size);

    public override void Render(DrawingContext context)
    {
        if (Foreground is not { } brush) return;
        var inset = Size / 6;
        context.DrawRectangle(null, new Pen(brush, Math.Max(1, Size / 16)),
            new Rect(inset, inset, Size - 2 * inset, Size - 2 * inset), Size / 8, Size / 8);
    }
}
