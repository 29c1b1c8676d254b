/*
 * Draws the app icon as vector shapes onto an offscreen bitmap and turns that bitmap into a window
 * icon. Every coordinate is written for a 256-unit canvas and multiplied by a scale factor, so one
 * design serves any requested size. Drawing order sets the layering: background first, then the
 * line segments, then the hop dots over the line ends, then the outer ring last. The finished
 * bitmap is saved into a memory stream, which is rewound and handed to the WindowIcon constructor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace TelvoMex.App;

/// <summary>
/// Generates app icon programmatically.
/// Icon design: Blue gradient background with colored network path and colored hop dots.
/// </summary>
public static class IconGenerator
{
    public static WindowIcon CreateWindowIcon(int size = 256)
    {
        // Maps the 256-unit design onto the requested pixel size; for example size 64 gives 0.25,
        // so the 48-unit corner radius becomes 12 pixels.
        var scale = size / 256.0;
        
        // Create render target for drawing
        var bitmap = new RenderTargetBitmap(new PixelSize(size, size), new Vector(96, 96));
        // The drawing context is closed at the end of this block, before the bitmap is saved
        // below.
        using (var context = bitmap.CreateDrawingContext())
        {
            // Background gradient (blue)
            var gradient = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#1565C0"), 0),
                    new GradientStop(Color.Parse("#0D47A1"), 1)
                }
            };
            // The rounded rectangle covers the whole canvas.
            context.DrawRectangle(gradient, null, new RoundedRect(new Rect(0, 0, size, size), 48 * scale));
            
            // Connection lines
            var successPath = new Pen(new SolidColorBrush(Color.Parse("#4CAF50")), 8 * scale, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Miter);
            var goldenPath = new Pen(new SolidColorBrush(Color.Parse("#FFC107")), 8 * scale, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Miter);
            // Alpha 150 of 255 makes the alternate route partly see-through against the blue
            // background.
            var dashedPath = new Pen(new SolidColorBrush(Color.FromArgb(150, 79, 195, 247)), 5 * scale, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Miter)
            {
                // Avalonia measures dash lengths in multiples of pen thickness, so at size 256
                // (5-unit pen) this gives 15-unit dashes with 10-unit gaps.
                DashStyle = new DashStyle([3, 2], 0)
            };
            
            // Main path: Source → h1 → h2 → h3 → Destination
            context.DrawLine(successPath, new Point(50 * scale, 128 * scale), new Point(90 * scale, 88 * scale));
            // Each segment starts where the previous one ends, and each joint is the centre of a
            // hop dot; for example h1's rectangle at (77,75) with width 26 centres on (90,88).
            context.DrawLine(successPath, new Point(90 * scale, 88 * scale), new Point(140 * scale, 108 * scale));
            // The one gold segment runs from the gold h2 dot to h3.
            context.DrawLine(goldenPath, new Point(140 * scale, 108 * scale), new Point(178 * scale, 78 * scale));
            // The path ends at (210,128), the centre of the destination dot.
            context.DrawLine(successPath, new Point(178 * scale, 78 * scale), new Point(210 * scale, 128 * scale));
            
            // Dashed lines (blocked/alternate routes)
            context.DrawLine(dashedPath, new Point(90 * scale, 88 * scale), new Point(140 * scale, 158 * scale));
            // The alternate route branches from h1 through the alt dot at (140,158) and rejoins at
            // the destination.
            context.DrawLine(dashedPath, new Point(140 * scale, 158 * scale), new Point(210 * scale, 128 * scale));
            
            // Hop dots
            var whiteStroke = new Pen(Brushes.White, 4 * scale);
            // Stroke widths shrink with dot size: 4 for the 36-unit end dots, 3 for the hops, 2
            // for the 20-unit alt dot.
            var whiteStrokeSmall = new Pen(Brushes.White, 3 * scale);
            var whiteStrokeTiny = new Pen(Brushes.White, 2 * scale);
            
            // Source (green)
            context.DrawEllipse(new SolidColorBrush(Color.Parse("#4CAF50")), whiteStroke, new Rect(32 * scale, 110 * scale, 36 * scale, 36 * scale));
            
            // h1 (green)
            context.DrawEllipse(new SolidColorBrush(Color.Parse("#4CAF50")), whiteStrokeSmall, new Rect(77 * scale, 75 * scale, 26 * scale, 26 * scale));
            
            // h2 (gold)
            context.DrawEllipse(new SolidColorBrush(Color.Parse("#FFC107")), whiteStrokeSmall, new Rect(127 * scale, 95 * scale, 26 * scale, 26 * scale));
            
            // h3 (green)
            context.DrawEllipse(new SolidColorBrush(Color.Parse("#4CAF50")), whiteStrokeSmall, new Rect(165 * scale, 65 * scale, 26 * scale, 26 * scale));
            
            // Alt path dot
            context.DrawEllipse(new SolidColorBrush(Color.FromArgb(180, 79, 195, 247)), whiteStrokeTiny, new Rect(130 * scale, 148 * scale, 20 * scale, 20 * scale));
            
            // Destination (red)
            var redBrush = new SolidColorBrush(Color.Parse("#F44336"));
            // Destination has the same 36-unit size as the source dot.
            context.DrawEllipse(redBrush, whiteStroke, new Rect(192 * scale, 110 * scale, 36 * scale, 36 * scale));
            
            // Red glow ring
            var ringPen = new Pen(new SolidColorBrush(Color.FromArgb(100, 244, 67, 54)), 2 * scale);
            // The 52-unit ring shares the destination's centre (210,128), leaving an 8-unit band
            // outside the 36-unit dot.
            context.DrawEllipse(null, ringPen, new Rect(184 * scale, 102 * scale, 52 * scale, 52 * scale));
        }

        // Convert to stream
        using var stream = new MemoryStream();
        bitmap.Save(stream);
        // Saving leaves the position at the end of the written data; rewinding lets WindowIcon
        // read from the start.
        stream.Position = 0;
        
        return new WindowIcon(stream);
    }
}
