/*
 * Draws seasonal decorations onto two caller-supplied canvases: a 14-pixel garland strip and a
 * corner ornament. Update picks one of two paths. Built-in themes get a vector wire with twinkling
 * lamps, plus a fir branch when the theme is "fir". A custom theme package gets decoded images,
 * which are tiled across the header and fitted into the sidebar, and whose frames are stepped by a
 * dispatcher timer. A render key skips rebuilding when nothing visible has changed. A version
 * counter makes late results from the asynchronous image decode discard themselves. Any failure
 * tears everything down and reports through RenderError.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using TalveLia.Core;

namespace TalveLia.Desktop;

internal sealed class NewYearDecorationOverlay
{
    private const double GarlandStripHeight = 14;
    private const double LampSpacing = 18;
    private const double LampRadius = 3.5;
    private const double HaloRadius = 7;
    private const double ScallopWidth = 36;
    private const double WireBaseline = 2;
    private const double WireSag = 5;
    private const double LampCenterY = 7;
    private const double TwinkleHalfPeriodSeconds = 1.2;
    private const double UnlitOpacity = 0.22;
    private const double HaloOpacity = 0.3;
    /// <summary>
    /// Horizontal strip that holds the wire, the lamps or the tiled custom header images; its
    /// height is forced to the strip height in the constructor.
    /// </summary>
    private readonly Canvas garland;
    /// <summary>
    /// Side canvas that holds the fir branch and baubles, or the fitted custom sidebar image.
    /// </summary>
    private readonly Canvas ornament;
    private readonly WindowsAnimationPreferences _animationPreferences;
    /// <summary>
    /// The custom header layer, kept separately from _customLayers so LayoutCustomHeader can add or
    /// remove its tiles when the width changes.
    /// </summary>
    private AnimatedLayer? _customHeaderLayer;
    /// <summary>
    /// One entry per built-in lamp, so animation start and stop can reach every lamp group.
    /// </summary>
    private readonly List<LampVisual> _lamps = [];
    private readonly List<AnimatedLayer> _customLayers = [];
    private bool _decorationsEnabled;
    private bool _animationEnabled;
    /// <summary>
    /// Describes what is currently drawn, either "theme:width:count:lit" or the custom key; it is
    /// set to null to force the next render.
    /// </summary>
    private string? _renderedKey;
    private bool _animationRunning;
    private System.Windows.Threading.DispatcherTimer? _customAnimationTimer;
    private double _customHeaderWidth;
    /// <summary>
    /// Incremented whenever a pending custom render must be abandoned; RenderCustomAsync captures
    /// it and applies its result only if the value is still unchanged.
    /// </summary>
    private long _customRenderVersion;
    private bool _disposed;
    public Action<string>? RenderError { get; set; }

    public NewYearDecorationOverlay(Canvas garland, Canvas ornament, WindowsAnimationPreferences? animationPreferences = null)
    {
        this.garland = garland;
        this.ornament = ornament;
        _animationPreferences = animationPreferences ?? new WindowsAnimationPreferences();
        garland.Height = GarlandStripHeight;
        garland.ClipToBounds = true;
        ornament.ClipToBounds = true;
    }

    /// <summary>
    /// Only a package whose id matches the selected "custom:" theme takes the custom path; any
    /// other theme bumps the version so an in-flight custom decode cannot overwrite the built-in
    /// garland.
    /// </summary>
    public void Update(string theme, bool enabled, bool animate, int workingSessions, TelmedexThemePackage? custom = null)
    {
        if (_disposed) return;
        try
        {
            _decorationsEnabled = enabled;
            _animationEnabled = animate;
            if (custom != null && theme == "custom:" + custom.Definition.Id) { UpdateCustom(custom, enabled, animate); return; }
            _customRenderVersion++;
            var state = NewYearThemeRules.DecorationState(theme, enabled, garland.ActualWidth);
            if (state == NewYearDecorationState.Hidden)
            {
                StopAnimation();
                garland.Visibility = Visibility.Collapsed;
                ornament.Visibility = Visibility.Collapsed;
                return;
            }
            garland.Visibility = Visibility.Visible;
            ornament.Visibility = theme == "fir" ? Visibility.Visible : Visibility.Collapsed;
            // The strip has no usable width yet, so lamps cannot be counted; it stays visible so a
            // later Update, after layout, can draw it.
            if (state == NewYearDecorationState.VisibleAwaitingLayout)
            {
                StopAnimation();
                return;
            }
            // The width is rounded so that sub-pixel layout changes do not change the key and
            // force a full redraw.
            var width = Math.Max(1, (int)Math.Round(garland.ActualWidth));
            var count = LampCount(width);
            var lit = NewYearThemeRules.TangerineLitLampCount(workingSessions, count);
            var key = $"{theme}:{width}:{count}:{lit}";
            if (key != _renderedKey)
            {
                RenderGarland(theme, count, lit);
                _renderedKey = key;
            }
            UpdateAnimation();
        }
        catch (Exception)
        {
            _customRenderVersion++;
            StopAnimation();
            StopCustomAnimation();
            garland.Children.Clear();
            ornament.Children.Clear();
            garland.Visibility = Visibility.Collapsed;
            ornament.Visibility = Visibility.Collapsed;
            RenderError?.Invoke("Не удалось отобразить украшения темы. Украшения отключены.");
        }
    }

    /// <summary>
    /// Bumping the version here makes a decode that finishes after disposal return without touching
    /// the canvases.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _customRenderVersion++;
        StopAnimation();
        garland.Children.Clear();
        ornament.Children.Clear();
        StopCustomAnimation();
    }

    private void UpdateAnimation()
    {
        // While custom layers exist they own the animation, and the lamp twinkle is not
        // considered.
        if (_customLayers.Count > 0) { UpdateCustomAnimation(_animationPreferences.ShouldAnimate(_animationEnabled)); return; }
        if (_disposed || !_decorationsEnabled || garland.Visibility != Visibility.Visible || _lamps.Count == 0) { StopAnimation(); return; }
        if (_animationPreferences.ShouldAnimate(_animationEnabled))
            StartAnimation();
        else
            StopAnimation();
    }
    /// <summary>
    /// Switches to the package's header and sidebar images, starting an asynchronous decode only
    /// when the image set or the motion setting changes.
    /// </summary>
    private void UpdateCustom(TelmedexThemePackage package, bool enabled, bool animate)
    {
        StopAnimation(); _decorationsEnabled = enabled; _animationEnabled = animate;
        var header = package.Definition.Decorations.Header;
        var sidebar = package.Definition.Decorations.Sidebar;
        // Disabled, or nothing to draw: everything is cleared and the key is reset, so enabling
        // again re-renders from scratch.
        if (!enabled || (header == null && sidebar == null)) { _renderedKey = null; _customRenderVersion++; StopCustomAnimation(); garland.Children.Clear(); ornament.Children.Clear(); _customLayers.Clear(); _customHeaderLayer = null; garland.Visibility = Visibility.Collapsed; ornament.Visibility = Visibility.Collapsed; return; }
        garland.Visibility = header == null ? Visibility.Collapsed : Visibility.Visible;
        ornament.Visibility = sidebar == null ? Visibility.Collapsed : Visibility.Visible;
        var playsMotion = _animationPreferences.ShouldAnimate(animate);
        // playsMotion is part of the key because it is passed to the decoder; toggling it needs a
        // fresh decode.
        var key = $"custom:{package.Definition.Id}:{header?.Image}:{sidebar?.Image}:{playsMotion}";
        if (key != _renderedKey)
        {
            _renderedKey = key; _customRenderVersion++;
            StopCustomAnimation();
            garland.Children.Clear(); ornament.Children.Clear(); _customLayers.Clear();
            _customHeaderLayer = null;
            // Fire and forget: the result is applied later on the dispatcher, and errors are
            // handled inside RenderCustomAsync.
            _ = RenderCustomAsync(package, header, sidebar, playsMotion, _customRenderVersion);
        }
        else LayoutCustomHeader(header);
        // On a fresh render _customLayers is empty at this point, so this stops the timer;
        // RenderCustomAsync starts it again once the layers exist.
        UpdateCustomAnimation(playsMotion);
    }
    private async Task RenderCustomAsync(TelmedexThemePackage package, TelmedexThemeImage? header, TelmedexThemeImage? sidebar, bool animate, long version)
    {
        try
        {
            // The continuation turns each result into a nullable type so both branches share one
            // task type; a faulted decode rethrows when Result is read and faults the
            // continuation.
            var headerTask = header == null ? Task.FromResult<DecodedThemeImage?>(null) : ThemeImageData.DecodeAsync(package, header, 512, 14, animate).ContinueWith(task => (DecodedThemeImage?)task.Result, TaskScheduler.Default);
            var sidebarTask = sidebar == null ? Task.FromResult<DecodedThemeImage?>(null) : ThemeImageData.DecodeAsync(package, sidebar, 64, 40, animate).ContinueWith(task => (DecodedThemeImage?)task.Result, TaskScheduler.Default);
            // Both decodes run concurrently; ConfigureAwait(false) keeps the waiting off the UI
            // thread until the dispatcher hop below.
            await Task.WhenAll(headerTask, sidebarTask).ConfigureAwait(false);
            var decodedHeader = await headerTask.ConfigureAwait(false);
            var decodedSidebar = await sidebarTask.ConfigureAwait(false);
            await garland.Dispatcher.InvokeAsync(() =>
            {
                // Runs on the UI thread; a newer Update or Dispose has changed the version, so
                // this result is stale and dropped.
                if (_disposed || version != _customRenderVersion) return;
                RenderCustom(decodedHeader, decodedSidebar, header, sidebar);
                UpdateCustomAnimation(_animationPreferences.ShouldAnimate(_animationEnabled));
            });
        }
        catch (Exception)
        {
            // Teardown happens only for the render that is still current, so a failed stale decode
            // cannot wipe out a newer successful one.
            if (!_disposed && version == _customRenderVersion) await garland.Dispatcher.InvokeAsync(() => { StopCustomAnimation(); garland.Children.Clear(); ornament.Children.Clear(); _customLayers.Clear(); _customHeaderLayer = null; garland.Visibility = Visibility.Collapsed; ornament.Visibility = Visibility.Collapsed; RenderError?.Invoke("Не удалось отобразить изображение темы. Украшения отключены."); });
        }
    }
    /// <summary>
    /// Rebuilds both custom layers from decoded images; the header tiles themselves are created by
    /// LayoutCustomHeader.
    /// </summary>
    private void RenderCustom(DecodedThemeImage? header, DecodedThemeImage? sidebar, TelmedexThemeImage? headerDefinition, TelmedexThemeImage? sidebarDefinition)
    {
        StopCustomAnimation(); garland.Children.Clear(); ornament.Children.Clear(); _customLayers.Clear();
        _customHeaderLayer = null;
        if (header != null && headerDefinition != null)
        {
            // The tile width keeps the first frame's aspect ratio at 14 pixels tall, e.g. a 64×16
            // frame gives 14·64/16 = 56 pixels; Max guards against a zero height.
            _customHeaderWidth = 14.0 * header.Frames[0].PixelWidth / Math.Max(1, header.Frames[0].PixelHeight);
            _customHeaderLayer = new([], header);
            _customLayers.Add(_customHeaderLayer);
            LayoutCustomHeader(headerDefinition);
        }
        if (sidebar != null && sidebarDefinition != null)
        {
            var source = sidebar.Frames[0];
            // Before layout ActualWidth/ActualHeight are 0, so the explicitly set Width/Height is
            // used instead.
            var width = ornament.ActualWidth > 0 ? ornament.ActualWidth : ornament.Width;
            var height = ornament.ActualHeight > 0 ? ornament.ActualHeight : ornament.Height;
            var uniform = ThemeImageLayout.UniformContain(source.PixelWidth, source.PixelHeight, width, height);
            var image = new Image { Source = source, Width = uniform.Width, Height = uniform.Height, Stretch = Stretch.Uniform, IsHitTestVisible = false };
            // The fitted image is pinned to the right edge at the vertical offset that
            // UniformContain computed.
            Canvas.SetRight(image, 0); Canvas.SetTop(image, uniform.Top);
            ornament.Children.Add(image);
            _customLayers.Add(new([image], sidebar));
        }
    }
    private void LayoutCustomHeader(TelmedexThemeImage? definition)
    {
        if (_customHeaderLayer == null || _customHeaderWidth <= 0) return;
        // Repeat "none" gives one tile; otherwise enough tiles to cover the strip, e.g. a
        // 300-pixel strip with 56-pixel tiles needs ceil(5.36) = 6.
        var count = definition?.Repeat == "none" ? 1 : Math.Max(1, (int)Math.Ceiling(Math.Max(1, garland.ActualWidth) / _customHeaderWidth));
        while (_customHeaderLayer.Views.Count < count)
        {
            var image = new Image { Source = _customHeaderLayer.Decoded!.Frames[0], Height = 14, Width = _customHeaderWidth, Stretch = Stretch.Fill, IsHitTestVisible = false };
            garland.Children.Add(image); _customHeaderLayer.Views.Add(image);
        }
        // Surplus tiles are removed from the end, so the tiles that remain keep their positions
        // and current frame.
        while (_customHeaderLayer.Views.Count > count)
        {
            var image = _customHeaderLayer.Views[^1];
            garland.Children.Remove(image); _customHeaderLayer.Views.RemoveAt(_customHeaderLayer.Views.Count - 1);
        }
        // Tiles sit edge to edge from x = 0: tile i starts at i·_customHeaderWidth.
        for (var i = 0; i < _customHeaderLayer.Views.Count; i++)
        {
            var image = _customHeaderLayer.Views[i];
            image.Width = _customHeaderWidth;
            Canvas.SetLeft(image, i * _customHeaderWidth); Canvas.SetTop(image, 0);
        }
    }
    /// <summary>
    /// Starts the frame timer only when motion is allowed and at least one layer has two or more
    /// frames; an empty layer list also counts as no frames and stops it.
    /// </summary>
    private void UpdateCustomAnimation(bool allowed)
    {
        if (!allowed || _customLayers.All(layer => layer.Decoded!.Frames.Count < 2)) { StopCustomAnimation(); return; }
        // An existing timer keeps running, so repeated Update calls do not restart frame
        // sequences.
        if (_customAnimationTimer != null) return;
        _customAnimationTimer = new(System.Windows.Threading.DispatcherPriority.Render);
        _customAnimationTimer.Tick += CustomAnimationTick;
        var now = DateTime.UtcNow;
        // Each layer first advances after the delay of its frame 0, counted from the same start
        // time.
        foreach (var layer in _customLayers) layer.NextFrameAt = now + layer.Decoded!.Delays[0];
        ScheduleCustomAnimation(now); _customAnimationTimer.Start();
    }
    /// <summary>
    /// Advances every layer whose due time has passed by one frame, wrapping to 0, and pushes that
    /// frame to all of the layer's images.
    /// </summary>
    private void CustomAnimationTick(object? sender, EventArgs e)
    {
        var now = DateTime.UtcNow;
        foreach (var layer in _customLayers)
        {
            if (layer.Decoded!.Frames.Count < 2 || now < layer.NextFrameAt) continue;
            layer.Index = (layer.Index + 1) % layer.Decoded.Frames.Count;
            foreach (var image in layer.Views) image.Source = layer.Decoded.Frames[layer.Index];
            // The next due time uses the delay of the frame just shown, so every frame stays on
            // screen for its own delay.
            layer.NextFrameAt = now + layer.Decoded.Delays[layer.Index];
        }
        ScheduleCustomAnimation(now);
    }
    private void ScheduleCustomAnimation(DateTime now)
    {
        if (_customAnimationTimer == null) return;
        // The timer sleeps until the earliest due layer; with no multi-frame layer it falls back
        // to one second.
        var next = _customLayers.Where(layer => layer.Decoded!.Frames.Count > 1).Select(layer => layer.NextFrameAt).DefaultIfEmpty(now.AddSeconds(1)).Min();
        // Overdue frames give a zero or negative gap, which is clamped to 1 ms, because the
        // interval cannot be negative.
        _customAnimationTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, (next - now).TotalMilliseconds));
    }
    private void StopCustomAnimation()
    {
        // Unsubscribing the handler and dropping the timer lets UpdateCustomAnimation build a
        // fresh one later.
        if (_customAnimationTimer != null) { _customAnimationTimer.Stop(); _customAnimationTimer.Tick -= CustomAnimationTick; _customAnimationTimer = null; }
        foreach (var layer in _customLayers)
        {
            // Layers are reset to frame 0, so a stopped animation always shows the first frame.
            layer.Index = 0; layer.NextFrameAt = default;
            foreach (var image in layer.Views) image.Source = layer.Decoded!.Frames[0];
        }
    }

    private void RenderGarland(string theme, int lampCount, int lit)
    {
        StopAnimation();
        garland.Children.Clear();
        _lamps.Clear();
        // Custom layers are forgotten so UpdateAnimation goes back to driving the lamps.
        _customLayers.Clear();
        var fir = theme == "fir";
        var wire = new System.Windows.Shapes.Path
        {
            Data = CreateWireGeometry(garland.ActualWidth),
            Stroke = FrozenBrushes[fir ? "#3E5E4C" : "#5A4434"],
            StrokeThickness = 1.2,
            Opacity = 0.7,
            IsHitTestVisible = false
        };
        garland.Children.Add(wire);
        for (var index = 0; index < lampCount; index++)
        {
            // Lamp i sits at x = 9 + 18i, so lamps fall alternately on a scallop's midpoint and on
            // its ends.
            var x = 9 + index * LampSpacing;
            var colour = fir
                ? (index % 2 == 0 ? "#F2CF6B" : "#FF5A64")
                : TangerineLampColours[index % TangerineLampColours.Length];
            // Fir lamps are all lit and alternate two colours; other themes cycle six colours and
            // light only the first lit lamps.
            var isLit = fir || index < lit;
            var lamp = CreateLamp(x, colour, isLit, index);
            _lamps.Add(lamp);
            garland.Children.Add(lamp.Stem);
            garland.Children.Add(lamp.Group);
        }
        RenderOrnament(theme);
    }

    /// <summary>
    /// Builds one lamp as a 14×14 canvas centred on x: a 14-pixel halo, drawn only when lit, behind
    /// a 7-pixel core inset by 3.5.
    /// </summary>
    private static LampVisual CreateLamp(double x, string colour, bool isLit, int index)
    {
        var group = new Canvas
        {
            Width = GarlandStripHeight,
            Height = GarlandStripHeight,
            Opacity = isLit ? 1 : UnlitOpacity,
            IsHitTestVisible = false
        };
        var halo = new Ellipse
        {
            Width = GarlandStripHeight,
            Height = GarlandStripHeight,
            Fill = FrozenBrushes[colour],
            Opacity = HaloOpacity,
            IsHitTestVisible = false
        };
        var core = new Ellipse
        {
            Width = HaloRadius,
            Height = HaloRadius,
            Fill = FrozenBrushes[colour],
            IsHitTestVisible = false
        };
        Canvas.SetLeft(core, LampRadius);
        Canvas.SetTop(core, LampRadius);
        if (isLit) group.Children.Add(halo);
        group.Children.Add(core);
        Canvas.SetLeft(group, x - HaloRadius);
        Canvas.SetTop(group, 0);
        var stem = new Line
        {
            X1 = x,
            X2 = x,
            Y1 = WireY(x),
            Y2 = LampRadius,
            Stroke = FrozenBrushes[colour],
            StrokeThickness = 0,
            IsHitTestVisible = false
        };
        // The stem is shown only when the wire lies above the core's top at 3.5. For x = 9 + 18i,
        // WireY gives 7 for even i (collapsed) and 2 for odd i (a stem from 2 to 3.5).
        if (stem.Y1 >= stem.Y2) stem.Visibility = Visibility.Collapsed;
        else
        {
            stem.StrokeThickness = 1;
            stem.Opacity = 0.7;
        }
        // Opacity runs 1 → 0.35 and back, a 2.4-second cycle. Start offsets of 120 ms per lamp,
        // taken modulo 2400, stagger neighbours; lamp 20 wraps to 0.
        var twinkle = new DoubleAnimation
        {
            From = 1,
            To = 0.35,
            Duration = TimeSpan.FromSeconds(TwinkleHalfPeriodSeconds),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
            BeginTime = TimeSpan.FromMilliseconds(index * 120 % 2400)
        };
        return new LampVisual(group, stem, isLit, twinkle);
    }

    /// <summary>
    /// Draws the fir branch and two baubles only for "fir"; any other theme leaves the ornament
    /// empty.
    /// </summary>
    private void RenderOrnament(string theme)
    {
        ornament.Children.Clear();
        if (theme != "fir") return;
        ornament.Children.Add(new System.Windows.Shapes.Path
        {
            Data = FirBranchGeometry,
            Stroke = FrozenBrushes["#2F6B4A"],
            StrokeThickness = LampRadius,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            IsHitTestVisible = false
        });
        ornament.Children.Add(Bauble("#FF5A64", 17, 7));
        ornament.Children.Add(Bauble("#F2CF6B", 46, 3));
    }

    private static Ellipse Bauble(string colour, double left, double top)
    {
        var bauble = new Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = FrozenBrushes[colour],
            Stroke = FrozenBrushes["#FFFFFF"],
            StrokeThickness = 0.5,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(bauble, left);
        Canvas.SetTop(bauble, top);
        return bauble;
    }

    private void StartAnimation()
    {
        // The flag stops animations from being restarted on every Update, which would reset their
        // phases.
        if (_animationRunning) return;
        foreach (var lamp in _lamps)
            if (lamp.IsLit) lamp.Group.BeginAnimation(UIElement.OpacityProperty, lamp.Twinkle);
        _animationRunning = true;
    }

    private void StopAnimation()
    {
        foreach (var lamp in _lamps)
        {
            // Passing null removes the animation, so the local Opacity set next takes effect
            // again.
            lamp.Group.BeginAnimation(UIElement.OpacityProperty, null);
            lamp.Group.Opacity = lamp.IsLit ? 1 : UnlitOpacity;
        }
        _animationRunning = false;
    }

    /// <summary>
    /// Fits lamps 18 pixels apart, e.g. width 300 gives floor(282/18) + 1 = 16, with the last lamp
    /// at x = 279; narrow widths are clamped to at least 2.
    /// </summary>
    private static int LampCount(double width) =>
        Math.Max(2, (int)Math.Floor((width - LampSpacing) / LampSpacing) + 1);

    private static double WireY(double x)
    {
        // Phase is the position within a 36-pixel scallop, in [0, 1); the double modulo keeps it
        // non-negative for negative inputs, and the +9 aligns scallop ends with the wire's start
        // at x = -9.
        var phase = (((x + 9) % ScallopWidth) + ScallopWidth) % ScallopWidth / ScallopWidth;
        // A parabola 4p(1−p) gives 2 at scallop ends and 2 + 5 = 7 at the midpoint.
        return WireBaseline + WireSag * (4 * phase * (1 - phase));
    }

    /// <summary>
    /// Chains 36-pixel quadratic curves from x = -9 until the width is reached; the last one is cut
    /// short, e.g. width 100 ends with a segment from 99 to 100.
    /// </summary>
    private static Geometry CreateWireGeometry(double width)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            var x = -9.0;
            context.BeginFigure(new Point(x, WireBaseline), false, false);
            while (x < width)
            {
                var next = Math.Min(x + ScallopWidth, width);
                var middle = x + (next - x) / 2;
                context.QuadraticBezierTo(new Point(middle, LampCenterY), new Point(next, WireBaseline), true, false);
                x = next;
            }
        }
        // Frozen geometry cannot change later and may be shared by the path without copying.
        geometry.Freeze();
        return geometry;
    }

    private static Geometry CreateFirBranchGeometry()
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(new Point(0, 15), false, false);
            context.LineTo(new Point(16, 10), true, false);
            context.LineTo(new Point(31, 13), true, false);
            context.LineTo(new Point(48, 5), true, false);
            context.LineTo(new Point(64, 8), true, false);
            var sprigs = new[]
            {
                (new Point(15, 10), new Point(9, 3)),
                (new Point(25, 12), new Point(20, 4)),
                (new Point(38, 9), new Point(43, 2)),
                (new Point(49, 6), new Point(57, 1))
            };
            foreach (var (from, to) in sprigs)
            {
                context.BeginFigure(from, false, false);
                context.LineTo(to, true, false);
            }
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Each colour used in this class is pre-parsed into a frozen brush keyed by its exact hex
    /// string; looking up a colour that is not listed throws KeyNotFoundException.
    /// </summary>
    private static IReadOnlyDictionary<string, SolidColorBrush> CreateBrushes()
    {
        var colours = new[] { "#3E5E4C", "#5A4434", "#F2CF6B", "#FF5A64", "#F5D04C", "#55D99B", "#7FB8FF", "#E0A2FF", "#FF9A3D", "#2F6B4A", "#FFFFFF" };
        var result = new Dictionary<string, SolidColorBrush>(StringComparer.Ordinal);
        foreach (var colour in colours)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colour));
            brush.Freeze();
            result[colour] = brush;
        }
        return result;
    }

    private static readonly string[] TangerineLampColours =
        ["#FF5A64", "#F5D04C", "#55D99B", "#7FB8FF", "#E0A2FF", "#FF9A3D"];
    private static readonly IReadOnlyDictionary<string, SolidColorBrush> FrozenBrushes = CreateBrushes();
    private static readonly Geometry FirBranchGeometry = CreateFirBranchGeometry();
    /// <summary>
    /// Per-lamp elements plus the lit flag, which sets the resting opacity and decides whether it
    /// twinkles.
    /// </summary>
    private sealed class LampVisual(Canvas group, Line stem, bool isLit, DoubleAnimation twinkle)
    {
        public Canvas Group { get; } = group;
        public Line Stem { get; } = stem;
        public bool IsLit { get; } = isLit;
        public DoubleAnimation Twinkle { get; } = twinkle;
    }
    /// <summary>
    /// A decoded image shown by one or more Image elements that always show the same frame; Index
    /// is the current frame and NextFrameAt is when it next advances.
    /// </summary>
    private sealed class AnimatedLayer(List<Image> views, DecodedThemeImage decoded)
    {
        public List<Image> Views { get; } = views;
        public DecodedThemeImage Decoded { get; } = decoded;
        public int Index { get; set; }
        public DateTime NextFrameAt { get; set; }
    }
}
