/*
 * Draws a pannable, zoomable world map from WorldAtlas shapes with photo pins on top, mapping
 * projection units to pixels as origin plus coordinate times _scale. Wheel, drag, ZoomBy, the fit
 * methods and resizes only rewrite _scale and the origin and request a repaint, and OnRender
 * rebuilds everything from those two values. _userAdjusted and _fitToPins decide whether a resize
 * refits to the world, refits to the pins, or keeps the user's view. Labels share one list of
 * occupied rectangles per render, so earlier kinds win overlaps.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MediaExplorer.Models;
using MediaExplorer.Services;

namespace MediaExplorer;

/// <summary>A photo's position, carrying the photo for the map tooltip.</summary>
public sealed class MapPin
{
    public required PhotoItem Photo { get; init; }
    public double Latitude { get; init; }
    public double Longitude { get; init; }
    public string Name => Photo.FileName;
}

/// <summary>
/// A map of the world: vector countries and lakes, state borders and cities that appear
/// as you zoom in, wheel zoom, drag to pan, and pins with a hover preview.
/// The projection is the one of <see cref="WorldAtlas"/>.
/// </summary>
public sealed class WorldMapView : FrameworkElement
{
    private static readonly Brush Ocean = Freeze(Color.FromRgb(166, 210, 232));
    private static readonly Brush Land = Freeze(Color.FromRgb(196, 216, 156));
    private static readonly Brush CountryEdge = Freeze(Color.FromRgb(255, 255, 255));
    private static readonly Brush StateEdge = Freeze(Color.FromRgb(118, 146, 96));
    private static readonly Brush Ink = Freeze(Color.FromRgb(48, 56, 64));
    private static readonly Brush CountryInk = Freeze(Color.FromRgb(92, 78, 120));
    private static readonly Brush CityDot = Freeze(Color.FromRgb(55, 62, 72));
    private static readonly Brush PinFill = Freeze(Color.FromRgb(27, 111, 234));
    private static readonly Brush PinRing = Freeze(Colors.White);
    private static readonly Brush PinHot = Freeze(Color.FromRgb(15, 82, 196));

    private static readonly (string Text, double Lon, double Lat)[] Continents =
    {
        ("NORTH AMERICA", -104, 48), ("SOUTH AMERICA", -60, -18), ("EUROPE", 18, 52),
        ("AFRICA", 18, 4), ("ASIA", 88, 48), ("AUSTRALIA", 134, -25), ("ANTARCTICA", 0, -78),
    };

    private readonly List<MapPin> _pins = new();
    private double _scale = 0.2;       // screen pixels per projection unit
    private double _originX, _originY; // screen position of the 0/0 projection corner
    /// <summary>
    /// _drag marks a left press in progress, and _moved marks that it went past the 3 px click
    /// threshold. _userAdjusted means the user zoomed or panned, so resizes stop refitting, and
    /// _fitToPins means resizes refit to the pins rather than the world.
    /// </summary>
    private bool _drag, _moved, _userAdjusted, _fitToPins;
    private Point _dragStart;
    /// <summary>
    /// The origin is captured at press time, and panning adds the total pointer offset to it, so
    /// repeated moves never accumulate drift.
    /// </summary>
    private double _dragOriginX, _dragOriginY;
    private MapPin? _hover;

    public WorldMapView()
    {
        Cursor = Cursors.SizeAll;
        // Drawing can extend past the panel, so clip to its bounds.
        ClipToBounds = true;
    }

    /// <summary>Raised when the hovered pin changes; the pin is null when none is hovered.</summary>
    public event Action<MapPin?, Point>? PinHovered;
    /// <summary>
    /// Raised on release only when the press moved no more than 3 px and the release point is
    /// within reach of a pin.
    /// </summary>
    public event Action<MapPin>? PinClicked;

    /// <summary>
    /// Replaces the pins with a copy of the given list and repaints without changing the view;
    /// FitPins or ShowLoadedPins reframe it.
    /// </summary>
    public void SetPins(IReadOnlyList<MapPin> pins)
    {
        _pins.Clear();
        _pins.AddRange(pins);
        InvalidateVisual();
    }

    public void ShowWorld()
    {
        _fitToPins = false;
        _userAdjusted = false;
        FitWorld();
    }

    /// <summary>
    /// Sets pin mode so that resizes refit to the pins; with no pins, Fit falls back to the world
    /// view.
    /// </summary>
    public void FitPins()
    {
        _fitToPins = true;
        _userAdjusted = false;
        Fit(_pins);
    }

    /// <summary>
    /// Auto-frames freshly loaded pins, but does nothing once the user has zoomed or panned or when
    /// there are no pins, so their view is kept.
    /// </summary>
    public void ShowLoadedPins()
    {
        if (_userAdjusted || _pins.Count == 0)
            return;
        FitPins();
    }

    public void ZoomBy(double factor)
    {
        _userAdjusted = true;
        _fitToPins = false;
        ZoomAt(new Point(ActualWidth / 2, ActualHeight / 2), factor);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // A view the user adjusted keeps its scale and origin, so resizing only reveals or hides
        // the edges.
        if (_userAdjusted) return;
        if (_fitToPins && _pins.Count > 0) Fit(_pins);
        else FitWorld();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        _userAdjusted = true;
        _fitToPins = false;
        // Each notch multiplies the scale by 1.2 or divides it by 1.2; a zero delta also zooms
        // out.
        ZoomAt(e.GetPosition(this), e.Delta > 0 ? 1.2 : 1 / 1.2);
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        _drag = true;
        _moved = false;
        _dragStart = e.GetPosition(this);
        _dragOriginX = _originX;
        _dragOriginY = _originY;
        // Capturing the mouse keeps move and release events arriving when the pointer leaves the
        // panel mid-drag.
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        Point point = e.GetPosition(this);
        if (_drag && e.LeftButton == MouseButtonState.Pressed)
        {
            // Small jitter still pans the map but leaves _moved false, so the release still counts
            // as a click on a pin.
            if (Math.Abs(point.X - _dragStart.X) > 3 || Math.Abs(point.Y - _dragStart.Y) > 3)
            {
                _moved = true;
                _userAdjusted = true;
                _fitToPins = false;
            }
            _originX = _dragOriginX + (point.X - _dragStart.X);
            _originY = _dragOriginY + (point.Y - _dragStart.Y);
            InvalidateVisual();
            e.Handled = true;
            return;
        }
        UpdateHover(point);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!_drag) return;
        _drag = false;
        ReleaseMouseCapture();
        Point point = e.GetPosition(this);
        if (!_moved)
        {
            MapPin? pin = HitPin(point);
            if (pin != null) PinClicked?.Invoke(pin);
        }
        e.Handled = true;
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover == null) return;
        _hover = null;
        Cursor = Cursors.SizeAll;
        PinHovered?.Invoke(null, default);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        double width = Math.Max(0, ActualWidth), height = Math.Max(0, ActualHeight);
        drawingContext.DrawRectangle(Ocean, null, new Rect(0, 0, width, height));
        // The clip is popped at the end, after the pins. The transform pushed next is popped
        // before the labels, so labels and pins are drawn in screen pixels.
        drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, width, height)));
        double scale = Math.Max(_scale, 0.01);
        drawingContext.PushTransform(new MatrixTransform(scale, 0, 0, scale, _originX, _originY));

        // Countries are filled and outlined; state borders are only stroked once zoomed in.
        Pen countryPen = PenOf(CountryEdge, 1.35 / scale);
        foreach (MapRegion region in WorldAtlas.Countries)
            drawingContext.DrawGeometry(Land, countryPen, region.Shape);
        foreach (MapRegion region in WorldAtlas.Lakes)
            drawingContext.DrawGeometry(Ocean, null, region.Shape);
        if (scale >= 0.75)
        {
            Pen statePen = PenOf(StateEdge, 0.85 / scale);
            foreach (MapRegion region in WorldAtlas.States)
                drawingContext.DrawGeometry(null, statePen, region.Shape);
        }
        drawingContext.Pop();

        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var taken = new List<Rect>();   // label bounds, to keep text readable

        // Continent names are hidden once countries and labels can speak for themselves.
        if (scale < 0.55) DrawContinents(drawingContext, dpi, taken);

        // Country names show between scale 0.42 and 8, at 12 pt with at most 18 labels below 0.9,
        // otherwise at 13 pt with at most 32. Passing uppercase also makes them semibold in
        // TextOf.
        if (scale >= 0.42 && scale < 8)
            DrawLabels(drawingContext, WorldAtlas.Countries, dpi,
                scale < 0.9 ? 12 : 13, taken, scale < 0.9 ? 18 : 32, uppercase: true, brush: CountryInk);
        if (scale >= 1.5)
            DrawLabels(drawingContext, WorldAtlas.States, dpi, 11, taken, 40, uppercase: false, brush: Ink);

        DrawCities(drawingContext, dpi, taken);

        // Pins are drawn last, above every label, and are not added to taken, so labels ignore
        // them; the hovered pin is drawn larger and darker.
        foreach (MapPin pin in _pins)
        {
            Point point = ToScreen(pin.Longitude, pin.Latitude);
            bool hot = pin == _hover;
            drawingContext.DrawEllipse(PinRing, null, point, hot ? 9 : 7, hot ? 9 : 7);
            drawingContext.DrawEllipse(hot ? PinHot : PinFill, null, point, hot ? 5.5 : 4.5, hot ? 5.5 : 4.5);
        }
        drawingContext.Pop();
    }

    private void Fit(IReadOnlyList<MapPin> pins)
    {
        if (ActualWidth < 20 || ActualHeight < 20) return;
        if (pins.Count == 0) { FitWorld(); return; }
        double minLon = pins.Min(pin => pin.Longitude);
        double maxLon = pins.Max(pin => pin.Longitude);
        double minLat = pins.Min(pin => pin.Latitude);
        double maxLat = pins.Max(pin => pin.Latitude);
        // Pins spread over more than 180° of longitude or 120° of latitude get the world view
        // instead of a fitted box.
        if (maxLon - minLon > 180 || maxLat - minLat > 120) { FitWorld(); return; }

        // A lone pin gets at least 1.2° by 0.8°, then 18% padding goes on each side. Pins at
        // longitudes 10 and 12 and latitudes 50 and 51 give spans 2 and 1 and a box of 9.64–12.36
        // by 49.82–51.18.
        double lonSpan = Math.Max(pins.Count == 1 ? 1.2 : 0.35, maxLon - minLon);
        double latSpan = Math.Max(pins.Count == 1 ? 0.8 : 0.25, maxLat - minLat);
        minLon -= lonSpan * 0.18; maxLon += lonSpan * 0.18;
        minLat -= latSpan * 0.18; maxLat += latSpan * 0.18;

        Point topLeft = WorldAtlas.Project(minLon, maxLat);
        Point bottomRight = WorldAtlas.Project(maxLon, minLat);
        double worldWidth = Math.Max(1, bottomRight.X - topLeft.X);
        double worldHeight = Math.Max(1, bottomRight.Y - topLeft.Y);
        // Taking the smaller of the two fits keeps the whole box visible, within the same 0.05 to
        // 90 range that ZoomAt uses.
        _scale = Math.Clamp(Math.Min(ActualWidth / worldWidth,
            ActualHeight / worldHeight), 0.05, 90);
        double centerX = (topLeft.X + bottomRight.X) / 2;
        double centerY = (topLeft.Y + bottomRight.Y) / 2;
        _originX = ActualWidth / 2 - centerX * _scale;
        _originY = ActualHeight / 2 - centerY * _scale;
        InvalidateVisual();
    }

    private void FitWorld()
    {
        if (ActualWidth < 20 || ActualHeight < 20) return;
        // The 0.86 factor leaves a 7% margin on each side of the limiting axis, and the origin
        // then centres the whole atlas.
        _scale = Math.Min(ActualWidth / WorldAtlas.Width, ActualHeight / WorldAtlas.Height) * 0.86;
        _originX = (ActualWidth - WorldAtlas.Width * _scale) / 2;
        _originY = (ActualHeight - WorldAtlas.Height * _scale) / 2;
        InvalidateVisual();
    }

    private void ZoomAt(Point cursor, double factor)
    {
        // At a limit the clamped scale barely changes, and the method returns without redrawing.
        double next = Math.Clamp(_scale * factor, 0.05, 90);
        if (Math.Abs(next - _scale) < 0.0001) return;
        // The point under the cursor is converted to projection units before the scale changes and
        // then held in place. With cursor x 400, origin 100 and scale 2, world x is 150; zooming
        // by 1.2 makes the scale 2.4 and the origin 400 − 150×2.4 = 40.
        double worldX = (cursor.X - _originX) / Math.Max(_scale, 0.01);
        double worldY = (cursor.Y - _originY) / Math.Max(_scale, 0.01);
        _scale = next;
        _originX = cursor.X - worldX * _scale;
        _originY = cursor.Y - worldY * _scale;
        InvalidateVisual();
    }

    private void DrawContinents(DrawingContext drawingContext, double dpi, List<Rect> taken)
    {
        foreach (var (text, lon, lat) in Continents)
        {
            Point point = ToScreen(lon, lat);
            if (point.X < 8 || point.Y < 8 || point.X > ActualWidth - 8 || point.Y > ActualHeight - 8)
                continue;
            FormattedText formatted = TextOf(text, 15, dpi, CountryInk, bold: true);
            var bounds = new Rect(point.X - formatted.Width / 2, point.Y - formatted.Height / 2,
                formatted.Width, formatted.Height);
            if (taken.Any(other => other.IntersectsWith(bounds))) continue;
            taken.Add(bounds);
            drawingContext.DrawText(formatted, bounds.TopLeft);
        }
    }

    private void DrawLabels(DrawingContext drawingContext, IReadOnlyList<MapRegion> regions,
        double dpi, double size, List<Rect> taken, int maxLabels, bool uppercase, Brush brush)
    {
        int drawn = 0;
        foreach (MapRegion region in regions)
        {
            if (region.Label is not Point label || string.IsNullOrWhiteSpace(region.Name)) continue;
            // Label points are already in projection units, so they are scaled directly rather
            // than passed through WorldAtlas.Project.
            Point point = new(_originX + label.X * _scale, _originY + label.Y * _scale);
            if (point.X < 8 || point.Y < 8 || point.X > ActualWidth - 8 || point.Y > ActualHeight - 8)
                continue;
            FormattedText text = TextOf(uppercase ? region.Name.ToUpperInvariant() : region.Name,
                size, dpi, brush, uppercase);
            var bounds = new Rect(point.X - text.Width / 2, point.Y - text.Height / 2,
                text.Width, text.Height);
            if (taken.Any(other => other.IntersectsWith(bounds))) continue;
            taken.Add(bounds);
            drawingContext.DrawText(text, bounds.TopLeft);
            if (++drawn >= maxLabels) return;
        }
    }

    private void DrawCities(DrawingContext drawingContext, double dpi, List<Rect> taken)
    {
        // The rank passed to PlacesIn rises with zoom, from 1 at scale 0.55 to 8 at scale 14;
        // below 0.55 no cities are drawn at all.
        int rank = _scale >= 14 ? 8 : _scale >= 8 ? 7 : _scale >= 4.5 ? 6
            : _scale >= 2.2 ? 4 : _scale >= 1.15 ? 2 : _scale >= 0.55 ? 1 : -1;
        if (rank < 0) return;
        bool names = _scale >= 0.55;
        int accepted = 0;
        double visibleLeft = ScreenToLongitude(-20);
        double visibleRight = ScreenToLongitude(ActualWidth + 20);
        double visibleTop = ScreenToLatitude(-20);
        double visibleBottom = ScreenToLatitude(ActualHeight + 20);
        if (visibleLeft > visibleRight)
        {
            visibleLeft = -180;
            visibleRight = 180;
        }

        // Screen y grows southward, so the top edge gives the larger latitude, and Min and Max put
        // the two in order.
        foreach (MapCity city in WorldAtlas.PlacesIn(visibleLeft, visibleRight,
            Math.Min(visibleBottom, visibleTop), Math.Max(visibleBottom, visibleTop), rank))
        {
            Point point = ToScreen(city.Longitude, city.Latitude);
            if (point.X < -30 || point.Y < -20 || point.X > ActualWidth + 30 ||
                point.Y > ActualHeight + 20) continue;
            // Dots are drawn only for cities of rank 0 or below, and only while zoomed out below
            // 0.7.
            if (_scale < 0.7 && city.Rank <= 0)
                drawingContext.DrawEllipse(CityDot, null, point, 2.2, 2.2);
            if (!names || accepted >= 80) continue;
            // Ranks up to 2 get 12 pt and ranks up to 1 are semibold; others use 10.5 pt.
            FormattedText text = TextOf(city.Name, city.Rank <= 2 ? 12 : 10.5, dpi, Ink,
                bold: city.Rank <= 1);
            // Names sit 5 pixels right of the point, vertically centred, and are dropped if they
            // would cross the left, right or bottom edge.
            var bounds = new Rect(point.X + 5, point.Y - text.Height / 2, text.Width, text.Height);
            if (bounds.Left < 0 || bounds.Right > ActualWidth || bounds.Bottom > ActualHeight)
                continue;
            if (taken.Any(other => other.IntersectsWith(bounds))) continue;
            taken.Add(bounds);
            drawingContext.DrawText(text, bounds.TopLeft);
            accepted++;
        }
    }

    /// <summary>
    /// Uses Segoe UI in the current UI culture. Text wider than 160 pixels is cut with an ellipsis,
    /// which also bounds every collision rectangle.
    /// </summary>
    private static FormattedText TextOf(string value, double size, double dpi, Brush brush, bool bold)
        => new(value, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
                bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            size, brush, dpi) { MaxTextWidth = 160, Trimming = TextTrimming.CharacterEllipsis };

    /// <summary>
    /// Uses the same mapping as the render transform: projected (100, 50) at origin (20, 10) and
    /// scale 2 lands at (220, 110).
    /// </summary>
    private Point ToScreen(double longitude, double latitude)
    {
        Point point = WorldAtlas.Project(longitude, latitude);
        return new Point(_originX + point.X * _scale, _originY + point.Y * _scale);
    }

    private double ScreenToLongitude(double x)
        => (x - _originX) / Math.Max(_scale, 0.01) / WorldAtlas.Width * 360 - 180;

    private double ScreenToLatitude(double y)
        => 90 - (y - _originY) / Math.Max(_scale, 0.01) / WorldAtlas.Height * 180;

    private void UpdateHover(Point point)
    {
        MapPin? hit = HitPin(point);
        if (hit == _hover) return;
        _hover = hit;
        Cursor = hit == null ? Cursors.SizeAll : Cursors.Hand;
        PinHovered?.Invoke(hit, point);
        InvalidateVisual();
    }

    /// <summary>
    /// Picks the nearest pin by Manhattan distance under 16 pixels. A pin at (100, 100) and a
    /// pointer at (108, 105) are 13 apart and hit; on a tie the earlier pin is kept.
    /// </summary>
    private MapPin? HitPin(Point point)
    {
        MapPin? hit = null;
        double best = 16;
        foreach (MapPin pin in _pins)
        {
            Point location = ToScreen(pin.Longitude, pin.Latitude);
            double distance = Math.Abs(location.X - point.X) + Math.Abs(location.Y - point.Y);
            if (distance < best) { best = distance; hit = pin; }
        }
        return hit;
    }

    /// <summary>
    /// A new frozen pen is built on each render because its thickness depends on the current scale.
    /// </summary>
    private static Pen PenOf(Brush brush, double thickness)
    {
        var pen = new Pen(brush, thickness);
        if (pen.CanFreeze) pen.Freeze();
        return pen;
    }

    private static SolidColorBrush Freeze(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
