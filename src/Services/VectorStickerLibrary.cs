/*
 * Draws party-photo stickers as WPF vector shapes. Each sticker is placed on a 100×100 Canvas from
 * a catalog key, a colour string and an optional outline flag. Build converts the colour once and
 * picks a branch by key. The branch lays out ellipses, rectangles, polygons or path figures
 * through local helpers that read the shared brush and the outline flag, so one branch code path
 * gives both the filled look and the stroked look. BuildScaled wraps that canvas in a Viewbox for
 * a requested pixel size. HeartFigure, PolygonFigure and TransformFigure make closed or open path
 * figures that the composite stickers scale and shift into place.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Brush = System.Windows.Media.Brush;
using Canvas = System.Windows.Controls.Canvas;
using Ellipse = System.Windows.Shapes.Ellipse;
using Line = System.Windows.Shapes.Line;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Polygon = System.Windows.Shapes.Polygon;
using Polyline = System.Windows.Shapes.Polyline;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace PhotoBoothClient.Services;

/// <summary>
/// Stateless factory: every call to Build returns a new element tree, so the same key can be placed
/// any number of times without sharing shapes or brushes between calls.
/// </summary>
public static class VectorStickerLibrary
{
    /// <summary>
    /// Key is what Build switches on, Name is a display label and DefaultColor is a "#RRGGBB"
    /// string that Build can parse. "circle" has no case of its own in Build, so it reaches the
    /// default branch and is drawn as the large centred dot.
    /// </summary>
    public static readonly (string Key, string Name, string DefaultColor)[] Catalog = new[]
    {
        ("circle",         "Dot",           "#FF6B9D"),
        ("star",           "Star",          "#FFD700"),
        ("heart",          "Heart",         "#FF4757"),
        ("balloon",        "Balloon",       "#5DADE2"),
        ("diamond",        "Diamond",       "#00D2D3"),
        ("square",         "Square",        "#A29BFE"),
        ("triangle",       "Party Hat",     "#FF9F43"),
        ("gift",           "Gift",          "#EE5A6F"),
        ("music",          "Music Note",    "#6C5CE7"),
        ("sparkle",        "Sparkle",       "#FFEAA7"),
        ("sun",            "Sun",           "#FFA502"),
        ("flower",         "Flower",        "#FF6B9D"),
        ("crown",          "Crown",         "#FFD700"),
        ("ring",           "Ring",          "#FFD700"),
        ("cake",           "Cake",          "#F8A5C2"),
        ("ribbon",         "Ribbon",        "#FF6B9D"),
        ("arrow",          "Arrow",         "#54A0FF"),
        ("cloud",          "Cloud",         "#DFE6E9"),
        ("moon",           "Moon",          "#FFEAA7"),
        ("paw",            "Paw",           "#A0522D"),
        ("butterfly",      "Butterfly",     "#A29BFE"),
        ("camera",         "Camera",        "#4834D4"),
        ("snowflake",      "Snowflake",     "#74B9FF"),
        ("umbrella",       "Umbrella",      "#FF6B9D"),
        ("medal",          "Medal",         "#FFD700"),
        ("speech",         "Speech Bubble", "#00D2D3"),
        ("squiggle",       "Squiggle",      "#FF6B9D"),
        ("curlyarrow",     "Curly Arrow",   "#54A0FF"),
        ("linkedhearts",   "Linked Hearts", "#FF4757"),
        ("sparklecluster", "Sparkles",      "#FFEAA7"),
        ("speechheart",    "Speech Heart",  "#00D2D3"),
    };

    // Outline mode uses a slightly thicker stroke for the main figure
    // than for the small accent strokes inside it.
    private const double MainStrokeThickness = 6.0;
    /// <summary>
    /// Used only while outline mode is on; in filled mode accents are filled white instead of
    /// stroked.
    /// </summary>
    private const double AccentStrokeThickness = 4.0;

    /// <summary>
    /// Keys are matched case-sensitively, and a key with no case falls to a 90×90 filled circle
    /// rather than failing. An unparseable colour string makes the converter throw before any shape
    /// is built. All coordinates below are in the canvas's own 0–100 space.
    /// </summary>
    public static FrameworkElement Build(string key, string colorHex, bool outline = false)
    {
        // The `outline` flag decides whether the helpers below draw a
        // shape with a solid fill or as a stroke-only outline.
        var brush = (Brush)new BrushConverter().ConvertFromString(colorHex)!;
        // The fixed 100×100 size is what BuildScaled's Viewbox measures and scales from. Children
        // placed at negative or >100 coordinates are not clipped, because Canvas does not clip by
        // default.
        var canvas = new Canvas { Width = 100, Height = 100 };

        switch (key)
        {
            case "star":
                // Ten points that alternate between outer tips and inner corners, which gives five
                // points.
                canvas.Children.Add(Poly("50,5 61,38 96,38 68,59 79,93 50,72 21,93 32,59 4,38 39,38"));
                break;

            case "diamond":
            case "sparkle":
                // One polygon serves both keys. Its four tips touch the middle of each canvas edge
                // and its inner corners sit 15 units from the centre.
                canvas.Children.Add(Poly("50,0 65,35 100,50 65,65 50,100 35,65 0,50 35,35"));
                break;

            case "heart":
                if (outline)
                {
                    canvas.Children.Add(FigurePath(HeartFigure(), alwaysLine: false));
                    break;
                }
                // In filled mode the heart is two 55-wide circles that overlap between x 43 and
                // 57. The V polygon is drawn over their lower halves in the same colour, so the
                // three parts look like one shape.
                var leftLobe  = Ov(55, 55); Canvas.SetLeft(leftLobe,  2);  Canvas.SetTop(leftLobe, 10);
                var rightLobe = Ov(55, 55); Canvas.SetLeft(rightLobe, 43); Canvas.SetTop(rightLobe, 10);
                // V-shape for the bottom point
                var point = Poly("5,42 95,42 50,98");
                canvas.Children.Add(leftLobe);
                canvas.Children.Add(rightLobe);
                canvas.Children.Add(point);
                break;

            case "balloon":
                // The ball spans y 2–77, so the knot triangle (y 75–85) begins on its lower edge
                // and the string continues from the knot tip at y 85 to the canvas bottom.
                var ball = Ov(60, 75); Canvas.SetLeft(ball, 20); Canvas.SetTop(ball, 2);
                var knot = Poly("45,75 55,75 50,85");
                // The string is stroked directly at thickness 2 and does not go through Outlined,
                // so it looks the same in both modes.
                var balloonString = new Line
                {
                    X1 = 50, Y1 = 85, X2 = 50, Y2 = 100,
                    Stroke = brush,
                    StrokeThickness = 2.0,
                };
                canvas.Children.Add(ball);
                canvas.Children.Add(knot);
                canvas.Children.Add(balloonString);
                break;

            case "square":
                // Rounded with radius 10 and offset by 10 on each side, so the 80×80 square is
                // centred.
                var sq = Rect(80, 80, 10, 10); Canvas.SetLeft(sq, 10); Canvas.SetTop(sq, 10);
                canvas.Children.Add(sq);
                break;

            case "triangle": // Party hat
                canvas.Children.Add(Poly("50,0 90,95 10,95"));
                // The pompom is an accent circle whose centre is (50, 2), just above the hat tip.
                // Its top edge is at y -6, outside the canvas.
                var pompom = OvS(16, 16); Canvas.SetLeft(pompom, 42); Canvas.SetTop(pompom, -6);
                canvas.Children.Add(pompom);
                break;

            case "gift":
                var box = Rect(80, 60, 0, 0); Canvas.SetLeft(box, 10); Canvas.SetTop(box, 35);
                // The vertical band is 12 wide at x 44, so it is centred on x 50. The horizontal
                // band crosses the box at y 55–67. The bands are accents, so in filled mode they
                // show as white stripes over the coloured box.
                var vRibbon = RectS(12, 60, 0, 0); Canvas.SetLeft(vRibbon, 44); Canvas.SetTop(vRibbon, 35);
                var hRibbon = RectS(80, 12, 0, 0); Canvas.SetLeft(hRibbon, 10); Canvas.SetTop(hRibbon, 55);
                // The bows sit at y 15–33, above the box top at 35, and are mirrored about x 50:
                // 18+22 = 40 on the left and 60 on the right.
                var leftBow  = Ov(22, 18); Canvas.SetLeft(leftBow, 18); Canvas.SetTop(leftBow, 15);
                var rightBow = Ov(22, 18); Canvas.SetLeft(rightBow, 60); Canvas.SetTop(rightBow, 15);
                canvas.Children.Add(box);
                canvas.Children.Add(vRibbon);
                canvas.Children.Add(hRibbon);
                canvas.Children.Add(leftBow);
                canvas.Children.Add(rightBow);
                break;

            case "music":
                var head = Ov(30, 22); Canvas.SetLeft(head, 5); Canvas.SetTop(head, 68);
                // The stem's right edge is x 35, which is where the flag triangle starts, so flag
                // and stem join.
                var stem = Rect(6, 70, 0, 0); Canvas.SetLeft(stem, 29); Canvas.SetTop(stem, 10);
                var flag = Poly("35,10 65,25 35,40");
                canvas.Children.Add(head);
                canvas.Children.Add(stem);
                canvas.Children.Add(flag);
                break;

            case "sun":
                // Core circle of radius 22 centred at (50, 50).
                var core = Ov(44, 44); Canvas.SetLeft(core, 28); Canvas.SetTop(core, 28);
                canvas.Children.Add(core);
                for (int i = 0; i < 8; i++)
                {
                    // Each ray is 8×22. With origin (0.5, 1.0) it pivots on its bottom centre.
                    // Left 46 + 4 and Top 28 + 22 put that pivot at (50, 50), so the eight 45°
                    // turns spin the rays around the canvas centre.
                    var ray = Rect(8, 22, 3, 3);
                    ray.RenderTransformOrigin = new Point(0.5, 1.0);
                    ray.RenderTransform = new RotateTransform(i * 45);
                    Canvas.SetLeft(ray, 46);
                    Canvas.SetTop(ray, 28);
                    canvas.Children.Add(ray);
                }
                break;

            case "flower":
                if (outline)
                {
                    // Six teardrop petals built from one bezier figure,
                    // rotated in 60° steps, then a small centre circle
                    // on top.
                    for (int i = 0; i < 6; i++)
                    {
                        // Petal goes from the centre up to the tip at (50, 3) along one cubic and
                        // back down along its mirror. IsClosed joins the two ends for stroking.
                        var petalFigure = new PathFigure
                        {
                            StartPoint = new Point(50, 50),
                            IsClosed = true
                        };
                        petalFigure.Segments.Add(new BezierSegment(
                            new Point(40, 35), new Point(35, 10), new Point(50, 3), isStroked: true));
                        petalFigure.Segments.Add(new BezierSegment(
                            new Point(65, 10), new Point(60, 35), new Point(50, 50), isStroked: true));
                        var petalPath = FigurePath(petalFigure, alwaysLine: false);
                        // The rotation centre is given in path coordinates. The Path sits at
                        // canvas (0, 0), so (50, 50) is the canvas centre.
                        petalPath.RenderTransform = new RotateTransform(i * 60, 50, 50);
                        canvas.Children.Add(petalPath);
                    }
                    var centreRing = OvS(16, 16); Canvas.SetLeft(centreRing, 42); Canvas.SetTop(centreRing, 42);
                    canvas.Children.Add(centreRing);
                    break;
                }
                for (int i = 0; i < 6; i++)
                {
                    // Origin (0, 0.5) is the petal's left-middle point. Left 50 and Top 41 (50
                    // minus half of 18) put that point at the canvas centre, so each petal reaches
                    // 30 units outward before being turned by i×60°.
                    var petal = Ov(30, 18);
                    petal.RenderTransformOrigin = new Point(0.0, 0.5);
                    petal.RenderTransform = new RotateTransform(i * 60);
                    Canvas.SetLeft(petal, 50);
                    Canvas.SetTop(petal, 41);
                    canvas.Children.Add(petal);
                }
                // Accent centre 20 wide at 40, so it is centred on (50, 50) and covers the petal
                // roots.
                var center = OvS(20, 20); Canvas.SetLeft(center, 40); Canvas.SetTop(center, 40);
                canvas.Children.Add(center);
                break;

            case "crown":
                var crown = Poly("10,90 10,45 30,65 50,20 70,65 90,45 90,90");
                canvas.Children.Add(crown);
                // Each jewel is 12 wide, so Left = cx − 6 centres it on cx. The middle jewel (cx
                // 50) goes up to Top 12 near the tall centre peak. The outer two sit at Top 52,
                // below the side dips at y 65. For example, cx 30 gives Left 24 and Top 52.
                foreach (var cx in new[] { 30.0, 50.0, 70.0 })
                {
                    var jewel = OvS(12, 12);
                    Canvas.SetLeft(jewel, cx - 6);
                    Canvas.SetTop(jewel, cx == 50 ? 12 : 52);
                    canvas.Children.Add(jewel);
                }
                break;

            case "ring":
                // Ring (donut) drawn as a single path with two ellipse
                // geometries — CombineMode.Xor produces the hole.
                var ringPath = new Path
                {
                    Fill = brush,
                    Data = new CombinedGeometry(
                        GeometryCombineMode.Xor,
                        new EllipseGeometry(new Point(50, 60), 32, 32),
                        new EllipseGeometry(new Point(50, 60), 20, 20))
                };
                // The gem spans y 10–40 and the outer circle's top is at 60 − 32 = 28, so the
                // gem's lower half overlaps the band. The ring path is filled in both modes
                // because it does not go through Outlined.
                var gem = Poly("50,10 62,25 50,40 38,25");
                canvas.Children.Add(ringPath);
                canvas.Children.Add(gem);
                break;

            case "cake":
                // The top tier (y 42–68) overlaps the base tier's top edge at 65. The white accent
                // icing is then laid over that same edge. Candle and flame are accents centred on
                // x 50.
                var baseTier = Rect(80, 30, 0, 0); Canvas.SetLeft(baseTier, 10); Canvas.SetTop(baseTier, 65);
                var topTier  = Rect(56, 26, 0, 0); Canvas.SetLeft(topTier, 22); Canvas.SetTop(topTier, 42);
                var icing    = RectS(80, 8, 0, 0); Canvas.SetLeft(icing,   10); Canvas.SetTop(icing, 65);
                var candle   = RectS(6, 18, 0, 0); Canvas.SetLeft(candle,  47); Canvas.SetTop(candle, 22);
                var flame    = OvS(10, 14);    Canvas.SetLeft(flame,   45); Canvas.SetTop(flame, 8);
                canvas.Children.Add(baseTier);
                canvas.Children.Add(topTier);
                canvas.Children.Add(icing);
                canvas.Children.Add(candle);
                canvas.Children.Add(flame);
                break;

            case "ribbon":
                var leftLoop  = Ov(34, 26); Canvas.SetLeft(leftLoop, 8);  Canvas.SetTop(leftLoop, 30);
                var rightLoop = Ov(34, 26); Canvas.SetLeft(rightLoop, 58); Canvas.SetTop(rightLoop, 30);
                var knotDot   = Rect(16, 16, 0, 0); Canvas.SetLeft(knotDot, 42); Canvas.SetTop(knotDot, 35);
                // Each tail repeats its first point at the end; the Polygon closes it either way.
                var leftTail  = Poly("44,50 56,50 40,90 44,50");
                var rightTail = Poly("44,50 56,50 60,90 44,50");
                canvas.Children.Add(leftLoop);
                canvas.Children.Add(rightLoop);
                canvas.Children.Add(leftTail);
                canvas.Children.Add(rightTail);
                // The knot square is added last so it is drawn above the loops and tails where
                // they meet.
                canvas.Children.Add(knotDot);
                break;

            case "arrow":
                // Arrow shape: rectangle shaft + triangular head
                canvas.Children.Add(Poly("10,42 58,42 58,22 92,50 58,78 58,58 10,58"));
                break;

            case "cloud":
                // Children are drawn in the order they are added. The big puff is added last so it
                // sits over the three smaller ones.
                var bigPuff   = Ov(50, 40); Canvas.SetLeft(bigPuff,   25); Canvas.SetTop(bigPuff,   35);
                var leftPuff  = Ov(34, 30); Canvas.SetLeft(leftPuff,  5);  Canvas.SetTop(leftPuff,  42);
                var rightPuff = Ov(34, 30); Canvas.SetLeft(rightPuff, 61); Canvas.SetTop(rightPuff, 42);
                var topPuff   = Ov(30, 26); Canvas.SetLeft(topPuff,   35); Canvas.SetTop(topPuff,   22);
                canvas.Children.Add(leftPuff);
                canvas.Children.Add(rightPuff);
                canvas.Children.Add(topPuff);
                canvas.Children.Add(bigPuff);
                break;

            // Exclude keeps the part of the first circle that the second does not cover. This path
            // is filled in both modes because it does not go through Outlined.
            case "moon":
                // Crescent via Exclude-combined path
                var crescent = new Path
                {
                    Fill = brush,
                    Data = new CombinedGeometry(
                        GeometryCombineMode.Exclude,
                        new EllipseGeometry(new Point(50, 50), 40, 40),
                        new EllipseGeometry(new Point(66, 40), 32, 32))
                };
                // The second circle is shifted right 16 and up 10, so what is left of the first
                // circle is a crescent that opens toward the upper right.
                canvas.Children.Add(crescent);
                break;

            case "paw":
                var palm = Ov(46, 38); Canvas.SetLeft(palm, 27); Canvas.SetTop(palm, 45);
                canvas.Children.Add(palm);
                // Each tuple is a toe's top-left corner. The four 20×24 toes fan across the top,
                // with the two middle ones higher.
                foreach (var (fx, fy) in new[] { (18.0, 15.0), (40.0, 5.0), (62.0, 5.0), (82.0, 18.0) })
                {
                    var toe = Ov(20, 24); Canvas.SetLeft(toe, fx); Canvas.SetTop(toe, fy);
                    canvas.Children.Add(toe);
                }
                break;

            case "butterfly":
                // Mirror-image pair of wings + a long thin body capsule
                foreach (var sign in new[] { -1.0, 1.0 })
                {
                    var topWing    = Ov(34, 40);
                    var bottomWing = Ov(24, 28);
                    // For sign −1 the wings go on the left. The top wings span 16–50 and 50–84, so
                    // the two halves meet on x 50. The lower wings are inset to 22–46 and 54–78.
                    Canvas.SetLeft(topWing,    sign < 0 ? 16 : 50);
                    Canvas.SetTop(topWing, 12);
                    Canvas.SetLeft(bottomWing, sign < 0 ? 22 : 54);
                    Canvas.SetTop(bottomWing, 48);
                    canvas.Children.Add(topWing);
                    canvas.Children.Add(bottomWing);
                }
                // The body is 6 wide at 47, so it is centred on x 50. It is added after both wing
                // pairs so it is drawn on top of them.
                var body = Rect(6, 60, 3, 3); Canvas.SetLeft(body, 47); Canvas.SetTop(body, 18);
                canvas.Children.Add(body);
                break;

            case "camera":
                var camBody = Rect(84, 56, 8, 8); Canvas.SetLeft(camBody, 8); Canvas.SetTop(camBody, 30);
                var camHump = Rect(28, 14, 4, 4); Canvas.SetLeft(camHump, 36); Canvas.SetTop(camHump, 18);
                // Both lens circles are accents centred on (50, 58): 32 + 18 and 40 + 10 across,
                // 40 + 18 and 48 + 10 down. This gives a white double lens on the body in filled
                // mode.
                var lensOuter = OvS(36, 36); Canvas.SetLeft(lensOuter, 32); Canvas.SetTop(lensOuter, 40);
                var lensInner = OvS(20, 20); Canvas.SetLeft(lensInner, 40); Canvas.SetTop(lensInner, 48);
                canvas.Children.Add(camBody);
                canvas.Children.Add(camHump);
                canvas.Children.Add(lensOuter);
                canvas.Children.Add(lensInner);
                break;

            case "snowflake":
                for (int i = 0; i < 6; i++)
                {
                    // Same pivot trick as the sun rays. Left 47 + 3 and Top 8 + 42 put the arm's
                    // bottom centre at (50, 50), so each arm reaches up to 42 units from the
                    // centre before being turned by i×60°.
                    var arm = Rect(6, 42, 0, 0);
                    arm.RenderTransformOrigin = new Point(0.5, 1.0);
                    arm.RenderTransform = new RotateTransform(i * 60);
                    Canvas.SetLeft(arm, 47);
                    Canvas.SetTop(arm, 8);
                    canvas.Children.Add(arm);
                }
                // The hub is 14 wide at 43 and centred on (50, 50), so it hides the joins where
                // the arms meet.
                var hub = Ov(14, 14); Canvas.SetLeft(hub, 43); Canvas.SetTop(hub, 43);
                canvas.Children.Add(hub);
                break;

            case "umbrella":
                var dome = Ov(90, 50); Canvas.SetLeft(dome, 5); Canvas.SetTop(dome, 15);
                var handle = Rect(6, 45, 0, 0); Canvas.SetLeft(handle, 47); Canvas.SetTop(handle, 40);
                var hook = Ov(16, 16); Canvas.SetLeft(hook, 44); Canvas.SetTop(hook, 78);
                canvas.Children.Add(dome);
                canvas.Children.Add(handle);
                canvas.Children.Add(hook);
                break;

            case "medal":
                var ribbonL = Poly("35,0 50,45 30,45");
                var ribbonR = Poly("65,0 50,45 70,45");
                // The coin (centre 22 + 28, 40 + 28 = (50, 68)) and the accent core (34 + 16, 52 +
                // 16) are concentric. Both ribbon triangles end at y 45, inside the coin's top.
                var coin    = Ov(56, 56); Canvas.SetLeft(coin, 22); Canvas.SetTop(coin, 40);
                var ccore   = OvS(32, 32); Canvas.SetLeft(ccore, 34); Canvas.SetTop(ccore, 52);
                canvas.Children.Add(ribbonL);
                canvas.Children.Add(ribbonR);
                canvas.Children.Add(coin);
                canvas.Children.Add(ccore);
                break;

            case "speech":
                // Corner radius 14 on a 90×62 box. The tail triangle starts at y 68, just inside
                // the bubble's bottom edge at 70, so the two overlap without a gap.
                var bubble = Rect(90, 62, 14, 14); Canvas.SetLeft(bubble, 5); Canvas.SetTop(bubble, 8);
                var tail = Poly("20,68 40,68 20,90");
                canvas.Children.Add(bubble);
                canvas.Children.Add(tail);
                break;

            // --- Path-composite stickers ---

            case "squiggle":
                // 3-lobe S-curve.
                var squiggleFigure = new PathFigure
                {
                    StartPoint = new Point(3, 55),
                };
                // The end points (35, 55), (65, 55) and (97, 55) all sit on the y 55 baseline. The
                // control points alternate above (y 15) and below (y 90), which gives the wave.
                // The figure is not closed, which is why it is drawn with alwaysLine.
                squiggleFigure.Segments.Add(new QuadraticBezierSegment(
                    new Point(20, 15), new Point(35, 55), isStroked: true));
                squiggleFigure.Segments.Add(new QuadraticBezierSegment(
                    new Point(50, 90), new Point(65, 55), isStroked: true));
                squiggleFigure.Segments.Add(new QuadraticBezierSegment(
                    new Point(80, 15), new Point(97, 55), isStroked: true));
                canvas.Children.Add(FigurePath(squiggleFigure, alwaysLine: true));
                break;

            case "curlyarrow":
                var arrowFigure = new PathFigure { StartPoint = new Point(15, 15) };
                // One cubic curve sweeps from the top-left (15, 15) round to its end at (60, 80).
                arrowFigure.Segments.Add(new BezierSegment(
                    new Point(85, 5), new Point(95, 55), new Point(60, 80),
                    isStroked: true));
                canvas.Children.Add(FigurePath(arrowFigure, alwaysLine: true));
                // The chevron's middle vertex is the curve's end point (60, 80), so it forms the
                // arrowhead. It is stroked in both modes.
                canvas.Children.Add(StrokeOnly<Polyline>(new Polyline
                {
                    Points = ParsePoints("40,68 60,80 68,58")
                }));
                break;

            case "linkedhearts":
                // Two small hearts side-by-side, slightly overlapping.
                canvas.Children.Add(FigurePath(
                    TransformFigure(HeartFigure(), 0.55, 2, 8),
                    alwaysLine: false));
                canvas.Children.Add(FigurePath(
                    TransformFigure(HeartFigure(), 0.55, 38, 8),
                    alwaysLine: false));
                // Under-loop banner connecting both ends.
                var banner = new PathFigure { StartPoint = new Point(25, 78) };
                banner.Segments.Add(new QuadraticBezierSegment(
                    new Point(50, 95), new Point(75, 78), isStroked: true));
                canvas.Children.Add(FigurePath(banner, alwaysLine: true));
                break;

            case "sparklecluster":
                // Same eight-point outline as the diamond branch, rebuilt as a figure so it can be
                // scaled. 0.55 at offset 8 gives a large sparkle at 8–63. The two smaller ones
                // land at 62–90 by 15–43 (0.28) and at 68–90 by 55–77 (0.22).
                canvas.Children.Add(FigurePath(
                    TransformFigure(PolygonFigure("50,0 65,35 100,50 65,65 50,100 35,65 0,50 35,35"), 0.55, 8, 8),
                    alwaysLine: false));
                canvas.Children.Add(FigurePath(
                    TransformFigure(PolygonFigure("50,0 65,35 100,50 65,65 50,100 35,65 0,50 35,35"), 0.28, 62, 15),
                    alwaysLine: false));
                canvas.Children.Add(FigurePath(
                    TransformFigure(PolygonFigure("50,0 65,35 100,50 65,65 50,100 35,65 0,50 35,35"), 0.22, 68, 55),
                    alwaysLine: false));
                break;

            case "speechheart":
                // Same bubble and tail as the speech branch.
                var speechBubble = Rect(90, 62, 14, 14); Canvas.SetLeft(speechBubble, 5); Canvas.SetTop(speechBubble, 8);
                var speechTail = Poly("20,68 40,68 20,90");
                canvas.Children.Add(speechBubble);
                canvas.Children.Add(speechTail);
                // Heart inside the bubble.
                canvas.Children.Add(FigurePath(
                    TransformFigure(HeartFigure(), 0.40, 30, 18),
                    alwaysLine: false));
                break;

            default:
                var fallback = Ov(90, 90); Canvas.SetLeft(fallback, 5); Canvas.SetTop(fallback, 5);
                canvas.Children.Add(fallback);
                break;
        }

        // The local functions below capture brush and outline from this call, which is why they
        // are declared inside Build and not as static members.
        return canvas;

        // Sets a freshly-allocated ellipse / rect / etc. into outline mode,
        // or fills it with the sticker colour.
        T Outlined<T>(T shape) where T : Shape
        {
            // Outline mode uses a transparent fill, not a null one, so the shape's interior still
            // takes part in hit testing. Round joins and caps keep corners and open ends soft.
            if (outline)
            {
                shape.Fill = System.Windows.Media.Brushes.Transparent;
                shape.Stroke = brush;
                shape.StrokeThickness = MainStrokeThickness;
                shape.StrokeLineJoin = PenLineJoin.Round;
                shape.StrokeStartLineCap = PenLineCap.Round;
                shape.StrokeEndLineCap = PenLineCap.Round;
            }
            else
            {
                shape.Fill = brush;
            }
            return shape;
        }

        // Same as Outlined but for accent strokes (interior lines that
        // should be slightly thinner than the outside outline).
        T OutlinedAccent<T>(T shape) where T : Shape
        {
            // Unlike Outlined, no line caps are set here. In filled mode accents are painted
            // white, not in the sticker colour, so they stand out as details on the coloured body.
            if (outline)
            {
                shape.Fill = System.Windows.Media.Brushes.Transparent;
                shape.Stroke = brush;
                shape.StrokeThickness = AccentStrokeThickness;
                shape.StrokeLineJoin = PenLineJoin.Round;
            }
            else
            {
                shape.Fill = System.Windows.Media.Brushes.White;
            }
            return shape;
        }

        // Ov and Rect create main shapes and OvS and RectS create accents. Callers position them
        // afterwards with Canvas.SetLeft and SetTop.
        Ellipse Ov(double w, double h) =>
            Outlined(new Ellipse { Width = w, Height = h });

        Ellipse OvS(double w, double h) =>
            OutlinedAccent(new Ellipse { Width = w, Height = h });

        Rectangle Rect(double w, double h, double rx = 0, double ry = 0) =>
            Outlined(new Rectangle { Width = w, Height = h, RadiusX = rx, RadiusY = ry });

        Rectangle RectS(double w, double h, double rx = 0, double ry = 0) =>
            OutlinedAccent(new Rectangle { Width = w, Height = h, RadiusX = rx, RadiusY = ry });

        // Polygons are positioned by their point coordinates, not by SetLeft or SetTop.
        Polygon Poly(string pts) =>
            Outlined(new Polygon { Points = ParsePoints(pts) });

        // Draws a shape as an explicit outline regardless of the outline
        // flag. Used by the hand-drawn path helpers.
        T StrokeOnly<T>(T shape) where T : Shape
        {
            // Stroke settings match Outlined's outline branch, but they are applied even when the
            // outline flag is off.
            shape.Fill = System.Windows.Media.Brushes.Transparent;
            shape.Stroke = brush;
            shape.StrokeThickness = MainStrokeThickness;
            shape.StrokeLineJoin = PenLineJoin.Round;
            shape.StrokeStartLineCap = PenLineCap.Round;
            shape.StrokeEndLineCap = PenLineCap.Round;
            return shape;
        }

        // Draws the supplied path figure either as the standard filled look
        // (when not in outline mode) or as a strokable path (when outline
        // mode is on). Always returns a Path so callers can do additional
        // positioning.
        //
        // `alwaysLine = true` forces stroke-only rendering even when the
        // outline flag is off — squiggle / curly arrow / banner all want
        // hand-drawn lines rather than filled body shapes.
        Path FigurePath(PathFigure figure, bool alwaysLine = false, double scale = 1.0, double offsetX = 0.0, double offsetY = 0.0)
        {
            // A non-default scale or offset maps every point through TransformFigure before the
            // geometry is built. With the defaults the figure is used as given, in canvas
            // coordinates, since the Path sits at (0, 0).
            if (scale != 1.0 || offsetX != 0.0 || offsetY != 0.0)
            {
                figure = TransformFigure(figure, scale, offsetX, offsetY);
            }

            var path = new Path
            {
                Data = new PathGeometry(new[] { figure }),
            };
            if (alwaysLine)
            {
                return StrokeOnly(path);
            }
            return Outlined(path);
        }
    }

    /// <summary>
    /// Wraps Build() in a Viewbox so callers can request an explicit pixel
    /// size instead of the canvas's intrinsic 100×100.
    /// </summary>
    public static FrameworkElement BuildScaled(string key, string colorHex, double width, double height, bool outline = false)
    {
        // Uniform keeps the square aspect ratio. For example, 200×100 gives a scale of
        // min(200/100, 100/100) = 1, so the sticker is drawn at 100×100 inside the box.
        var viewbox = new Viewbox
        {
            Width = width,
            Height = height,
            Stretch = System.Windows.Media.Stretch.Uniform,
        };
        viewbox.Child = Build(key, colorHex, outline);
        return viewbox;
    }

    /// <summary>
    /// Expects space-separated "x,y" pairs such as "50,0 90,95". A malformed string makes Parse
    /// throw.
    /// </summary>
    private static PointCollection ParsePoints(string s) => PointCollection.Parse(s);

    /// <summary>
    /// Closed heart outline assembled from two lobe arcs + V point.
    /// Reused by the Heart catalog branch and the composite heart stickers.
    /// </summary>
    private static PathFigure HeartFigure()
    {
        // To stroke the heart we need a single path: build it by hand
        // from bezier arcs.
        var fig = new PathFigure
        {
            StartPoint = new Point(50, 90),
            IsClosed = true,
        };
        // Left lobe arc
        fig.Segments.Add(new BezierSegment(
            new Point(20, 65), new Point(0, 45), new Point(0, 25),
            isStroked: true));
        // The figure starts at the bottom tip (50, 90) and climbs the left side to (0, 25). It
        // rounds over the top of the left lobe to (30, 0), then dips to the centre notch at (50,
        // 18).
        fig.Segments.Add(new BezierSegment(
            new Point(0, 10), new Point(15, 0), new Point(30, 0),
            isStroked: true));
        fig.Segments.Add(new BezierSegment(
            new Point(40, 0), new Point(48, 8), new Point(50, 18),
            isStroked: true));
        // Right lobe arc
        fig.Segments.Add(new BezierSegment(
            new Point(52, 8), new Point(60, 0), new Point(70, 0),
            isStroked: true));
        // The right half mirrors the left about x 50 and returns to (50, 90). The heart therefore
        // fills a 0–100 by 0–90 box, which is the size TransformFigure scales.
        fig.Segments.Add(new BezierSegment(
            new Point(85, 0), new Point(100, 10), new Point(100, 25),
            isStroked: true));
        fig.Segments.Add(new BezierSegment(
            new Point(100, 45), new Point(80, 65), new Point(50, 90),
            isStroked: true));
        return fig;
    }

    /// <summary>
    /// Path for a polygon built from a point string. Returns a closed
    /// PathFigure.
    /// </summary>
    private static PathFigure PolygonFigure(string points)
    {
        // The first point becomes StartPoint and each later point becomes a LineSegment. IsClosed
        // supplies the edge back to the start, so the string need not repeat the first point. An
        // empty string fails on pc[0]; a single point gives a figure with no segments.
        var pc = ParsePoints(points);
        var fig = new PathFigure
        {
            StartPoint = pc[0],
            IsClosed = true,
        };
        for (int i = 1; i < pc.Count; i++)
        {
            fig.Segments.Add(new LineSegment(pc[i], isStroked: true));
        }
        return fig;
    }

    /// <summary>
    /// Scales every control/anchor point of a PathFigure and offsets it
    /// by the given translation.
    /// </summary>
    private static PathFigure TransformFigure(PathFigure source, double scale, double offsetX, double offsetY)
    {
        // Maps p to p × scale + offset. For example, with scale 0.55 and offset (2, 8), the heart
        // point (100, 25) becomes (57, 21.75). A new figure is built, so the source figure is left
        // unchanged.
        Point T(Point p) => new(p.X * scale + offsetX, p.Y * scale + offsetY);

        var transformed = new PathFigure
        {
            StartPoint = T(source.StartPoint),
            IsClosed = source.IsClosed,
        };

        foreach (var segment in source.Segments)
        {
            switch (segment)
            {
                case BezierSegment b:
                    // Every rebuilt segment is marked stroked, whatever the source segment's
                    // setting was.
                    transformed.Segments.Add(new BezierSegment(T(b.Point1), T(b.Point2), T(b.Point3), isStroked: true));
                    break;
                case QuadraticBezierSegment q:
                    transformed.Segments.Add(new QuadraticBezierSegment(T(q.Point1), T(q.Point2), isStroked: true));
                    break;
                case LineSegment l:
                    transformed.Segments.Add(new LineSegment(T(l.Point), isStroked: true));
                    break;
                default:
                    // Only cubic, quadratic and straight-line segments can be mapped. Any other
                    // segment type, such as an arc, stops the transform with this exception.
                    throw new NotSupportedException($"TransformFigure doesn't handle {segment.GetType().Name}");
            }
        }

        return transformed;
    }
}
