/*
 * Shows a frozen capture of one monitor in a topmost full-screen window, where the user marks a
 * selection rectangle, annotates inside it and returns the result. The mouse and keyboard handlers
 * change the selection `_sel` (in logical WPF units) and the `_mode` state machine, and `Render`
 * redraws the dimming, frame, handles and edit bar after each change. Annotation strokes go into
 * `_strokes`, and their shapes go into `Ink.Children` in the same order, so undo can pop both
 * together. `Finish` scales the selection to the monitor's physical pixels, sets `Result` and
 * closes the window, while `Cancel` leaves `Result` null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Ralrorex.Shots.App.Native;
using Ralrorex.Shots.App.Services;
using Ralrorex.Shared.Platform;
using Ralrorex.Shots.Core.Settings;
using Drawing = System.Drawing;
using MediaColor = System.Windows.Media.Color;

namespace Ralrorex.Shots.App.UI;

/// <summary>
/// 截图选区编辑器。冻结画面作为背景覆盖当前屏幕：
/// 拖拽选区 → 选区内用画笔/马克笔/框/箭头标注 → 编辑栏配备科目与笔记 → 收藏。
/// </summary>
public partial class OverlayWindow : Window
{
    /// <summary>
    /// Serves as the drawn handle size, the hit tolerance on each side of a handle, and the gap
    /// between the selection and the edit bar.
    /// </summary>
    private const double HandleSize = 10;
    /// <summary>
    /// The colour swatches shown in the toolbar; entry 0 is the default for pen, box and arrow, and
    /// entry 1 is the default for the marker.
    /// </summary>
    private static readonly MediaColor[] Palette =
    [
        MediaColor.FromRgb(255, 59, 48), MediaColor.FromRgb(255, 214, 10), MediaColor.FromRgb(52, 199, 89),
        MediaColor.FromRgb(10, 132, 255), MediaColor.FromRgb(255, 255, 255),
    ];

    /// <summary>
    /// Its `Bounds` gives the monitor's position and size in physical pixels, which is the basis
    /// for every logical-to-pixel scale factor here.
    /// </summary>
    private readonly MonitorShot _shot;
    /// <summary>
    /// A preset region in monitor pixel coordinates; it is scaled to logical units once layout is
    /// known.
    /// </summary>
    private readonly Region? _initial;
    /// <summary>
    /// Strokes in drawing order; index i always matches `Ink.Children[i]`.
    /// </summary>
    private readonly List<InkStroke> _strokes = [];
    private readonly Dictionary<InkTool, Button> _toolButtons = [];
    /// <summary>
    /// Remembers a colour per tool, so switching tools brings back that tool's last colour; the
    /// Area tool has no entry, which is why the colour lookups below check for Area first.
    /// </summary>
    private readonly Dictionary<InkTool, MediaColor> _colors = new()
        { [InkTool.Pen] = Palette[0], [InkTool.Marker] = Palette[1], [InkTool.Box] = Palette[0], [InkTool.Arrow] = Palette[0] };

    private Rect _sel = Rect.Empty;   // 选区，逻辑坐标
    /// <summary>
    /// Set on mouse down and reset to None on mouse up; None means the mouse is only hovering.
    /// </summary>
    private Mode _mode;
    /// <summary>
    /// The press point and the selection at press time; moves and resizes apply the total offset
    /// from these, not step-by-step deltas.
    /// </summary>
    private Point _start;
    private Rect _startSel;
    /// <summary>
    /// Compass letters of the grabbed handle, or empty; resizing tests for single letters, so a
    /// corner such as "nw" moves two edges.
    /// </summary>
    private string _handle = "";
    private InkTool _tool;
    /// <summary>
    /// The stroke being dragged and its on-screen Path, both non-null only while `_mode` is Draw.
    /// </summary>
    private InkStroke? _current;
    private System.Windows.Shapes.Path? _currentShape;

    /// <summary>
    /// Stays null unless `Finish` runs.
    /// </summary>
    internal OverlayResult? Result { get; private set; }
    /// <summary>
    /// Anything narrower or shorter than 4 logical units counts as no selection, so a plain click
    /// never creates one.
    /// </summary>
    private bool HasSelection => !_sel.IsEmpty && _sel.Width >= 4 && _sel.Height >= 4;

    /// <summary>
    /// The subject list and current subject fill the edit bar; the tool buttons must exist before
    /// `Loaded` renders.
    /// </summary>
    internal OverlayWindow(MonitorShot shot, Region? initial, IEnumerable<string> subjects, string subject)
    {
        _shot = shot;
        _initial = initial;
        InitializeComponent();
        Shot.Source = shot.Source;

        Subject.ItemsSource = subjects.ToList();
        Subject.Text = subject;

        BuildTools();
        Loaded += (_, _) =>
        {
            // Scaling waits for `Loaded` because `ActualWidth` is still 0 before layout. For
            // example, a 3840-pixel monitor shown 1920 units wide gives sx = 0.5, so a region at X
            // 1000 becomes 500.
            if (_initial is { } r)   // 预设区域
            {
                var sx = ActualWidth / Math.Max(1, _shot.Bounds.Width);
                var sy = ActualHeight / Math.Max(1, _shot.Bounds.Height);
                _sel = new Rect(r.X * sx, r.Y * sy, r.Width * sx, r.Height * sy);
            }
            Render();
            FocusOverlay();
        };
        // Keeps the dimming and the bar position in step with the window size.
        SizeChanged += (_, _) => Render();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The native handle exists only from this point on.
        var hwnd = new WindowInteropHelper(this).Handle;
        NativeMethods.AddExStyle(hwnd, NativeMethods.WS_EX_TOOLWINDOW);   // 不进任务栏
        var b = _shot.Bounds;
        // Sizes the window in physical pixels to exactly the monitor bounds, which avoids any
        // DPI-scaled WPF Left/Top.
        NativeMethods.SetWindowPos(hwnd, NativeMethods.HWND_TOPMOST, b.X, b.Y, b.Width, b.Height,
            0x0040u);   // SWP_SHOWWINDOW
    }

    private void FocusOverlay()
    {
        // Combines WPF activation, native foreground and keyboard focus on the window itself, so
        // key shortcuts reach `OnKeyDown` again after focus was on the note box or a toolbar
        // button.
        Activate();
        NativeMethods.SetForegroundWindow(new WindowInteropHelper(this).Handle);
        Focus();
        Keyboard.Focus(this);
    }

    // ---------- 鼠标 ----------

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Presses on the edit bar are left to its own controls.
        if (Bar.IsMouseOver) return;
        var p = e.GetPosition(Root);

        if (_tool != InkTool.Area)   // 标注模式：只在选区内画
        {
            // In annotation mode, presses outside the selection do nothing; the selection can only
            // change again after switching back to the Area tool.
            if (HasSelection && _sel.Contains(p))
            {
                // The stroke and its shape are added at once, so they show while dragging and undo
                // stays aligned with `Ink.Children`.
                _current = new InkStroke { Tool = _tool, Color = _colors[_tool] };
                _current.Points.Add(p);
                _strokes.Add(_current);
                _currentShape = _current.Shape();
                Ink.Children.Add(_currentShape);
                _mode = Mode.Draw;
                Hint.Visibility = Visibility.Collapsed;
                // Capture keeps moves and the release arriving even if the pointer leaves the
                // window.
                CaptureMouse();
            }
            return;
        }

        if (e.ClickCount == 2 && HasSelection && _sel.Contains(p)) { Finish(full: false); return; } // 双击选中区域 → 提交收藏

        _start = p;
        _startSel = _sel;
        // A handle hit wins over a move, so pressing just inside an edge resizes. A fresh press
        // outside starts a zero-size rectangle, which drops any earlier selection.
        _handle = HasSelection ? HitHandle(p) : "";
        if (_handle.Length > 0) _mode = Mode.Resize;
        else if (HasSelection && _sel.Contains(p)) _mode = Mode.Move;
        else { _mode = Mode.New; _sel = new Rect(p, p); }
        Hint.Visibility = Visibility.Collapsed;
        CaptureMouse();
        Render();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(Root);
        if (_mode == Mode.None)
        {
            // The pen cursor is shown only for the Pen tool inside the selection; in Area mode the
            // cursor reflects the handle or interior under the pointer.
            Cursor = _tool != InkTool.Area
                ? (HasSelection && _sel.Contains(p) ? (_tool == InkTool.Pen ? Cursors.Pen : Cursors.Cross) : Cursors.Arrow)
                : (HasSelection ? CursorFor(HitHandle(p), _sel.Contains(p)) : Cursors.Cross);
            return;
        }

        if (_mode == Mode.Draw && _current is { } s)
        {
            // Points are pinned to the selection, so a stroke dragged past its edge runs along the
            // border.
            var c = new Point(Math.Clamp(p.X, _sel.Left, _sel.Right), Math.Clamp(p.Y, _sel.Top, _sel.Bottom));
            switch (s.Tool)
            {
                case InkTool.Pen or InkTool.Marker:
                    // Pen and marker skip moves shorter than 1.5 units, which thins out points on
                    // slow drags.
                    if ((c - s.Points[^1]).Length >= 1.5) s.Points.Add(c);
                    break;
                default:  // 框与箭头：第二点随鼠标移动
                    // Box and arrow keep only the anchor point plus the current point.
                    s.Points.RemoveRange(1, s.Points.Count - 1);
                    s.Points.Add(c);
                    break;
            }
            // The geometry is rebuilt from all points on every move.
            _currentShape!.Data = s.Geometry();
            return;
        }

        var dx = p.X - _start.X;
        var dy = p.Y - _start.Y;
        switch (_mode)
        {
            case Mode.New:
                // `Rect` from two points normalises the corners, so dragging up or left works too.
                _sel = Clamp(new Rect(_start, p));
                break;
            case Mode.Move:
                // Moving keeps the size and clamps the origin so the whole rectangle stays inside.
                // For example, with a width of 1920, a selection 400 wide starting at X 1600 and
                // dx 100 stops at 1520.
                var x = Math.Clamp(_startSel.X + dx, 0, Math.Max(0, ActualWidth - _startSel.Width));
                var y = Math.Clamp(_startSel.Y + dy, 0, Math.Max(0, ActualHeight - _startSel.Height));
                _sel = new Rect(x, y, _startSel.Width, _startSel.Height);
                break;
            case Mode.Resize:
                var left = _startSel.Left; var top = _startSel.Top;
                var right = _startSel.Right; var bottom = _startSel.Bottom;
                // Dragging an edge past the opposite one flips the rectangle through
                // normalisation, while `_handle` keeps its letters.
                if (_handle.Contains('w')) left += dx;
                if (_handle.Contains('e')) right += dx;
                if (_handle.Contains('n')) top += dy;
                if (_handle.Contains('s')) bottom += dy;
                _sel = Clamp(new Rect(new Point(left, top), new Point(right, bottom)));
                break;
        }
        Render();
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_mode == Mode.None) return;
        ReleaseMouseCapture();
        if (_mode == Mode.Draw && _current is { } s)
        {
            // Box and arrow presses with fewer than 2 points or a span under 4 units count as
            // taps; a pen or marker tap stays as a single-point stroke.
            var tap = s.Tool is InkTool.Box or InkTool.Arrow
                && (s.Points.Count < 2 || (s.Points[^1] - s.Points[0]).Length < 4);
            if (tap) { _strokes.Remove(s); Ink.Children.Remove(_currentShape); }  // 框与箭头单击不留形状
            _current = null;
            _currentShape = null;
            _mode = Mode.None;
            return;
        }
        // A too-small new drag clears the selection, so a single click outside it deselects.
        if (_mode == Mode.New && !HasSelection) _sel = Rect.Empty;
        _mode = Mode.None;
        Render();
    }

    private void OnRightClick(object sender, MouseButtonEventArgs e) => Cancel();

    // ---------- 键盘 ----------

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Escape and Enter act even while typing; all other keys are left to the subject and note
        // fields.
        var editing = Subject.IsKeyboardFocusWithin || NoteBox.IsKeyboardFocusWithin;
        switch (e.Key)
        {
            case Key.Escape: Cancel(); e.Handled = true; return;
            case Key.Enter: Finish(full: false); e.Handled = true; return;
        }
        if (editing) return;

        if (e.Key == Key.Z && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) { Undo(); e.Handled = true; return; }

        // 单键工具切换（选区已定时生效，不干扰键入）
        if (Keyboard.Modifiers == ModifierKeys.None && HasSelection)
        {
            // These single-letter shortcuts apply only with a selection and no modifiers;
            // otherwise N, S and the rest fall through.
            bool handled = true;
            switch (e.Key)
            {
                case Key.N: ShowNote(); break;
                case Key.S: SetTool(InkTool.Area); break;
                case Key.P: SetTool(InkTool.Pen); break;
                case Key.H: SetTool(InkTool.Marker); break;
                case Key.R: SetTool(InkTool.Box); break;
                case Key.A: SetTool(InkTool.Arrow); break;
                default: handled = false; break;
            }
            if (handled) { e.Handled = true; return; }
        }

        // Without a selection, Space also ends as a full-screen result, because `Finish` falls
        // back when `HasSelection` is false.
        if (e.Key == Key.Space) { Finish(full: false); e.Handled = true; return; }   // 收藏选区
        if (e.Key == Key.F) { Finish(full: true); e.Handled = true; return; }   // 全屏收藏

        if (HasSelection && e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            // Shift makes the step 10 units instead of 1; for example, Ctrl+Shift+Right grows the
            // width by 10.
            var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
            var (dx, dy) = e.Key switch
            {
                Key.Left => (-step, 0), Key.Right => (step, 0), Key.Up => (0, -step), _ => (0, step)
            };
            // Ctrl resizes from a fixed top-left corner with a 4-unit minimum, and no Ctrl moves
            // the rectangle within the window.
            _sel = Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
                ? Clamp(new Rect(_sel.X, _sel.Y, Math.Max(4, _sel.Width + dx), Math.Max(4, _sel.Height + dy)))
                : Clamp(new Rect(Math.Clamp(_sel.X + dx, 0, Math.Max(0, ActualWidth - _sel.Width)),
                                 Math.Clamp(_sel.Y + dy, 0, Math.Max(0, ActualHeight - _sel.Height)), _sel.Width, _sel.Height));
            Render();
            e.Handled = true;
        }
    }

    // ---------- 动作 ----------

    private void OnCapture(object sender, RoutedEventArgs e) => Finish(full: false);
    private void OnFull(object sender, RoutedEventArgs e) => Finish(full: true);
    private void OnCancel(object sender, RoutedEventArgs e) => Cancel();

    private void Finish(bool full)
    {
        // The whole monitor in its own pixel coordinates, starting at 0,0.
        var screen = new Drawing.Rectangle(0, 0, _shot.Bounds.Width, _shot.Bounds.Height);
        // The Boolean marks a full-screen result. Annotations are passed in both cases, and the
        // subject falls back to "" when null.
        if (full || !HasSelection)
        {
            Result = new OverlayResult(screen, true, Subject.Text?.Trim() ?? "", NoteBox.Text.Trim(), InkAll());
        }
        else
        {
            Result = new OverlayResult(ToPhysical(_sel), false, Subject.Text?.Trim() ?? "", NoteBox.Text.Trim(), InkAll());
        }
        Close();
    }

    /// <summary>标注（逻辑坐标）→ 截图像素坐标。</summary>
    private ShotInk? InkAll() =>
        _strokes.Count == 0
            ? null
            : new ShotInk(_strokes.ToList(), _shot.Bounds.Width / Math.Max(1.0, ActualWidth),
                                       _shot.Bounds.Height / Math.Max(1.0, ActualHeight));

    /// <summary>
    /// A null `Result` tells the caller that nothing was captured.
    /// </summary>
    private void Cancel()
    {
        Result = null;
        Close();
    }

    /// <summary>
    /// Builds the toolbar in this order: tool buttons, a divider, colour swatches, a divider, then
    /// undo. `ShowTool` finds the swatches by their colour `Tag`.
    /// </summary>
    private void BuildTools()
    {
        AddTool(InkTool.Area, "\uE8B3", "overlay.tool.area");
        AddTool(InkTool.Pen, "\uE70F", "overlay.tool.pen");
        AddTool(InkTool.Marker, "\uE7E6", "overlay.tool.marker");
        AddTool(InkTool.Box, "\uE739", "overlay.tool.box");
        AddTool(InkTool.Arrow, "\uE72A", "overlay.tool.arrow");

        Tools.Children.Add(new Border { Width = 1, Margin = new Thickness(6, 4, 6, 4), Background = (System.Windows.Media.Brush)FindResource("RfBorder") });
        foreach (var c in Palette)
        {
            var swatch = new Button
            {
                Width = 20, Height = 20, Margin = new Thickness(2, 0, 2, 0), Padding = new Thickness(0),
                MinWidth = 0, Focusable = false, ToolTip = Loc.T("overlay.tool.color"), Tag = c
            };
            swatch.Content = new Border
            {
                Width = 14, Height = 14, CornerRadius = new CornerRadius(7),
                Background = new SolidColorBrush(c), BorderBrush = System.Windows.Media.Brushes.Gray, BorderThickness = new Thickness(1)
            };
            // Picking a colour while on Area switches to Pen first, because Area has no entry in
            // `_colors`.
            swatch.Click += (_, _) =>
            {
                if (_tool == InkTool.Area) SetTool(InkTool.Pen);
                _colors[_tool] = c;
                ShowTool();
            };
            Tools.Children.Add(swatch);
        }

        Tools.Children.Add(new Border { Width = 1, Margin = new Thickness(6, 4, 6, 4), Background = (System.Windows.Media.Brush)FindResource("RfBorder") });
        var undo = new Button
        {
            Content = "\uE7A7", Style = (Style)FindResource("IconButton"),
            ToolTip = Loc.T("overlay.tool.undo"), Focusable = false
        };
        undo.Click += (_, _) => Undo();
        Tools.Children.Add(undo);

        ShowTool();
    }

    /// <summary>
    /// Buttons are made non-focusable so a click never takes keyboard focus from the window.
    /// </summary>
    private void AddTool(InkTool tool, string icon, string tip)
    {
        var button = new Button
        {
            Content = icon, Style = (Style)FindResource("IconButton"),
            ToolTip = Loc.T(tip), Focusable = false
        };
        button.Click += (_, _) => SetTool(tool);
        _toolButtons[tool] = button;
        Tools.Children.Add(button);
    }

    /// <summary>
    /// Refocusing after a change keeps the key shortcuts working after a toolbar click.
    /// </summary>
    private void SetTool(InkTool tool)
    {
        _tool = tool;
        ShowTool();
        FocusOverlay();
    }

    /// <summary>
    /// Highlights the active tool button and gives a thicker border to the active tool's swatch; in
    /// Area mode no swatch is highlighted.
    /// </summary>
    private void ShowTool()
    {
        foreach (var (tool, button) in _toolButtons)
        {
            if (tool == _tool)
            {
                button.Background = (System.Windows.Media.Brush)FindResource("RfAccentSoft");
                button.BorderBrush = (System.Windows.Media.Brush)FindResource("RfAccent");
            }
            else
            {
                button.ClearValue(Control.BackgroundProperty);
                button.ClearValue(Control.BorderBrushProperty);
            }
        }
        foreach (var swatch in Tools.Children.OfType<Button>().Where(b => b.Tag is MediaColor))
        {
            var on = _tool != InkTool.Area && (MediaColor)swatch.Tag! == _colors[_tool];
            ((Border)swatch.Content).BorderBrush = on ? (System.Windows.Media.Brush)FindResource("RfText") : System.Windows.Media.Brushes.Gray;
            ((Border)swatch.Content).BorderThickness = new Thickness(on ? 2.5 : 1);
        }
    }

    /// <summary>
    /// Refused during a drag so that `_current` never points at a removed stroke; it removes the
    /// last stroke and the last Ink child together, relying on their shared order.
    /// </summary>
    private void Undo()
    {
        if (_strokes.Count > 0 && _mode != Mode.Draw)
        {
            _strokes.RemoveAt(_strokes.Count - 1);
            Ink.Children.RemoveAt(Ink.Children.Count - 1);
        }
    }

    // ---------- 选区栏笔记 ----------

    private void OnNoteButton(object sender, RoutedEventArgs e) => ShowNote();

    private void ShowNote()
    {
        // Rendering again remeasures the bar, which grows once the note box shows.
        NoteBox.Visibility = Visibility.Visible;
        Hint.Visibility = Visibility.Collapsed;
        Render();
        NoteBox.Focus();
        Keyboard.Focus(NoteBox);
    }

    private void OnNoteKey(object sender, KeyEventArgs e)
    {
        // Enter finishes with the selection; Shift+Enter is left to the text box.
        if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            Finish(full: false);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape hides the note only when it is blank; either way focus returns to the window.
            if (NoteBox.Text.Trim().Length == 0)
            {
                NoteBox.Visibility = Visibility.Collapsed;
                Render();
            }
            FocusOverlay();
            e.Handled = true;
        }
    }

    // ---------- 几何 ----------

    private void Render()
    {
        // Annotations are clipped to the selection. Without a selection, the whole screen is
        // dimmed and the frame, size label, bar and handles are hidden.
        var whole = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight));
        Ink.Clip = HasSelection ? new RectangleGeometry(_sel) : null;

        if (!HasSelection)
        {
            Dim.Data = whole;
            SizeTag.Visibility = Frame.Visibility = Bar.Visibility = Visibility.Collapsed;
            Handles.Children.Clear();
            return;
        }

        // Excluding the selection from the full rectangle leaves only the selected area undimmed.
        Dim.Data = new CombinedGeometry(GeometryCombineMode.Exclude, whole, new RectangleGeometry(_sel));
        SizeTag.Visibility = Frame.Visibility = Bar.Visibility = Visibility.Visible;
        // The frame sits 1 unit outside the selection on every side, so it never covers selected
        // pixels.
        Canvas.SetLeft(Frame, _sel.X - 1);
        Canvas.SetTop(Frame, _sel.Y - 1);
        Frame.Width = _sel.Width + 2;
        Frame.Height = _sel.Height + 2;

        var phys = ToPhysical(_sel);
        // The label shows physical pixels and sits 24 units above the selection, clamped to the
        // top edge.
        SizeText.Text = $"{phys.Width} × {phys.Height}";
        Canvas.SetLeft(SizeTag, _sel.X);
        Canvas.SetTop(SizeTag, Math.Max(0, _sel.Y - 24));

        Handles.Children.Clear();
        foreach (var (name, pos) in HandlePoints())
        {
            var h = new System.Windows.Shapes.Rectangle { Width = HandleSize, Height = HandleSize };
            h.Fill = System.Windows.Media.Brushes.White;
            h.Stroke = (System.Windows.Media.Brush)FindResource("RfAccent");
            h.StrokeThickness = 2;
            h.RadiusX = h.RadiusY = 2;
            h.Tag = name;
            // Offsetting by half of `HandleSize` centres each handle on its point.
            Canvas.SetLeft(h, pos.X - 5);
            Canvas.SetTop(h, pos.Y - 5);
            Handles.Children.Add(h);
        }

        // 编辑栏紧贴选区下沿；放不下就贴到上沿外侧，或钳进画面
        Bar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var w = Bar.DesiredSize.Width;
        var bh = Bar.DesiredSize.Height;
        // Places the bar below the selection, or above it if it would run off the bottom, or
        // inside the bottom edge if above is off-screen too. It is then kept 8 units from every
        // window edge and right-aligned with the selection.
        var y = _sel.Bottom + HandleSize;
        if (y + bh > ActualHeight) y = _sel.Top - bh - HandleSize;
        if (y < 0) y = _sel.Bottom - bh - HandleSize;
        Canvas.SetLeft(Bar, Math.Clamp(_sel.Right - w, 8, Math.Max(8, ActualWidth - w - 8)));
        Canvas.SetTop(Bar, Math.Clamp(y, 8, Math.Max(8, ActualHeight - bh - 8)));
    }

    /// <summary>
    /// Corners are yielded before edge midpoints; `HitHandle` returns the first match, so corners
    /// win where handles overlap on small selections.
    /// </summary>
    private IEnumerable<(string Name, Point Pos)> HandlePoints()
    {
        var r = _sel;
        var cx = r.X + r.Width / 2;
        var cy = r.Y + r.Height / 2;
        yield return ("nw", r.TopLeft);
        yield return ("n", new Point(cx, r.Top));
        yield return ("ne", r.TopRight);
        yield return ("w", new Point(r.Left, cy));
        yield return ("e", new Point(r.Right, cy));
        yield return ("sw", r.BottomLeft);
        yield return ("s", new Point(cx, r.Bottom));
        yield return ("se", r.BottomRight);
    }

    /// <summary>
    /// Each handle accepts presses within `HandleSize` on both axes, a 20×20 area around a handle
    /// drawn 10×10.
    /// </summary>
    private string HitHandle(Point p)
    {
        foreach (var (name, pos) in HandlePoints())
            if (Math.Abs(p.X - pos.X) <= HandleSize && Math.Abs(p.Y - pos.Y) <= HandleSize) return name;
        return "";
    }

    private static Cursor CursorFor(string handle, bool inside) => handle switch
    {
        "nw" or "se" => Cursors.SizeNWSE,
        "ne" or "sw" => Cursors.SizeNESW,
        "n" or "s" => Cursors.SizeNS,
        "e" or "w" => Cursors.SizeWE,
        _ => inside ? Cursors.SizeAll : Cursors.Cross
    };

    /// <summary>
    /// Each edge is clamped on its own, so a rectangle lying fully outside collapses to zero size
    /// at the border.
    /// </summary>
    private Rect Clamp(Rect r)
    {
        var x = Math.Clamp(r.Left, 0, ActualWidth);
        var y = Math.Clamp(r.Top, 0, ActualHeight);
        var right = Math.Clamp(r.Right, 0, ActualWidth);
        var bottom = Math.Clamp(r.Bottom, 0, ActualHeight);
        return new Rect(new Point(x, y), new Point(right, bottom));
    }

    /// <summary>
    /// Each part is scaled and rounded separately. For example, with 1920 pixels over 1280 units
    /// (1.5), X 100 becomes 150 and a width of 333.4 becomes 500.
    /// </summary>
    private Drawing.Rectangle ToPhysical(Rect r)
    {
        var sx = _shot.Bounds.Width / Math.Max(1.0, ActualWidth);
        var sy = _shot.Bounds.Height / Math.Max(1.0, ActualHeight);
        return new Drawing.Rectangle((int)Math.Round(r.X * sx), (int)Math.Round(r.Y * sy),
                                     (int)Math.Round(r.Width * sx), (int)Math.Round(r.Height * sy));
    }

    /// <summary>
    /// Draw is used only for annotation drags; New, Move and Resize change the selection.
    /// </summary>
    private enum Mode { None, New, Move, Resize, Draw }
}
