using System.Windows.Media;

namespace TradeMetricsApp;

public enum DrawingShapeKind
{
    Freehand,
    Line,
    Arrow,
    Rectangle,
    Ellipse
}

/// <summary>
/// The drawing tool in use: shape, colour, stroke thickness (DIP) and how a stroke fades. Callers
/// build it positionally or by camelCase names, copy it with "with" and change it in place.
/// </summary>
public sealed record DrawingToolSettings
{
    public DrawingToolSettings(DrawingShapeKind shape, Color color, double thicknessDip, TimeSpan fadeLifetime, bool fadeEnabled, bool fillSolid)
    {
        Shape = shape;
        Color = color;
        ThicknessDip = thicknessDip;
        FadeLifetime = fadeLifetime;
        FadeEnabled = fadeEnabled;
        FillSolid = fillSolid;
    }

    public DrawingShapeKind Shape { get; set; }

    public Color Color { get; set; }

    public double ThicknessDip { get; set; }

    public TimeSpan FadeLifetime { get; set; }

    public bool FadeEnabled { get; set; }

    public bool FillSolid { get; set; }
}
