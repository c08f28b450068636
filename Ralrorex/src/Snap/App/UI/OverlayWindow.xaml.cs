/*
 * Shows one monitor's screenshot under a dimmed full-window layer, lets the user drag out and
 * adjust a selection, annotate inside it with pen, marker, line, arrow, rectangle and text tools,
 * and hands the result to the host through events. Mouse down picks a drag mode, mouse move grows
 * the selection, edits it through a handle or extends a shape, and mouse up either finishes the
 * shape or checks the selection and shows the action and tool bars. Buttons and key shortcuts both
 * lead to Choose, Output or Record. These convert the selection from window layout units to the
 * screenshot's physical pixels through ToPhysical. Pending text is committed before most actions
 * so it becomes part of the rendered PNG.
 */
#pragma warning disable WPF0001
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Ralrorex.Snap.App.Native;
using Ralrorex.Shared.Platform;
using Ralrorex.Snap.App.Services;
using Ralrorex.Snap.Core.Imaging;
using Ralrorex.Snap.Core.Jobs;
using Ralrorex.Snap.Core.Text;
using Geometry = Ralrorex.Snap.Core.Imaging.Geometry;

namespace Ralrorex.Snap.App.UI;

/// <summary>
/// Full-screen selection and tools surface over one monitor's screenshot.
/// Annotations are drawn over the captured image and rendered into the selected region.
/// </summary>
public partial class OverlayWindow : Window
{
    /// <summary>
    /// Holds the captured image, its physical-pixel Bounds (X and Y are the monitor's screen
    /// offset) and the CropPng used when nothing was drawn.
    /// </summary>
    private readonly MonitorShot _shot;

    /// <summary>
    /// Decides what mouse moves do between a press and its release; None means only the cursor is
    /// updated.
    /// </summary>
    private enum DragMode { None, NewSelection, EditSelection, Drawing }

    /// <summary>
    /// Finished annotations in the order they were added, each also a child of Ink; Undo pops the
    /// last one, and Render checks the count to decide whether plain cropping is enough.
    /// </summary>
    private readonly List<UIElement> _drawings = [];
    private DragMode _mode;
    private System.Windows.Point _dragStart;
    /// <summary>
    /// Snapshot of the selection and the grabbed handle at mouse down, so every move applies the
    /// total offset from _dragStart to the same original box instead of adding up small steps.
    /// </summary>
    private Box _dragOriginal;
    private Handle _dragHandle;

    /// <summary>
    /// Null means selection editing; otherwise the Tag of the pressed tool button, where "Text"
    /// opens an editor and unknown tags draw a rectangle.
    /// </summary>
    private string? _tool;
    private Shape? _current;
    private TextBox? _editor;

    /// <summary>
    /// Kept in window layout units, the same space as Layer positions; Rect.Empty means nothing is
    /// selected.
    /// </summary>
    private System.Windows.Rect _selection = System.Windows.Rect.Empty;
    private System.Windows.Media.Color _color = System.Windows.Media.Color.FromRgb(255, 59, 92);
    /// <summary>
    /// Stroke width changed by the mouse wheel in the range 1 to 12; it also sizes the marker, the
    /// arrowhead and the text font.
    /// </summary>
    private double _thickness = 3;

    internal OverlayWindow(MonitorShot shot)
    {
        _shot = shot;
        InitializeComponent();
        // Optional features hide their buttons when no handler is registered, and the I, V and Q
        // shortcuts check these same visibilities.
        ImageAiButton.Visibility = SnapModule.ImageAiHandler is null ? Visibility.Collapsed : Visibility.Visible;
        RecordButton.Visibility = SnapModule.RecordHandler is null ? Visibility.Collapsed : Visibility.Visible;
        ChatButton.Visibility = SnapModule.ChatHandler is null ? Visibility.Collapsed : Visibility.Visible;
        Shot.Source = shot.Source;
        // With no selection yet, the dim layer covers the whole window.
        UpdateDim();
        HighlightSwatch();
    }

    /// <summary>
    /// Chosen also carries the crop size in physical pixels, OutputRequested only the PNG, and
    /// RecordRequested a rectangle in screen coordinates.
    /// </summary>
    internal event Action<OverlayWindow, SnapAction, byte[], System.Drawing.Size>? Chosen;
    internal event Action<OverlayWindow, OverlayOutput, byte[]>? OutputRequested;
    internal event Action<OverlayWindow, System.Drawing.Rectangle>? RecordRequested;
    public event Action? Cancelled;

    internal MonitorShot ShotData => _shot;

    /// <summary>
    /// Mouse down sets the selection to a zero-size Rect at the click point, so this stays false
    /// until the drag actually spans some area.
    /// </summary>
    private bool HasSelection => !_selection.IsEmpty && _selection.Width > 0 && _selection.Height > 0;

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The native handle exists only once the source is initialized, which is why the window
        // styling and placement happen here.
        var handle = new WindowInteropHelper(this).Handle;
        NativeMethods.AddExStyle(handle, NativeMethods.WS_EX_TOOLWINDOW);
        var b = _shot.Bounds;
        // Placed topmost at the monitor's physical bounds, the same pixel space as _shot.Bounds.
        NativeMethods.SetWindowPos(handle, NativeMethods.HWND_TOPMOST, b.X, b.Y, b.Width, b.Height, 0x0040);
    }

    /// <summary>Brings the overlay to the foreground and gives it keyboard focus.</summary>
    public void FocusOverlay()
    {
        // Activation, the native foreground call and both focus calls are combined so key
        // shortcuts reach OnKeyDown as soon as the overlay opens.
        Activate();
        NativeMethods.SetForegroundWindow(new WindowInteropHelper(this).Handle);
        Focus();
        Keyboard.Focus(this);
    }

    #region Selection & tools

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks on a visible bar or on the open text box belong to those controls; any other
        // click first turns pending text into ink.
        if (IsOverBars() || _editor?.IsMouseOver == true) return;
        CommitText();

        var p = e.GetPosition(Layer);
        // With a tool active, presses only draw, and only inside the selection; a new selection
        // cannot be started until the tool is toggled off.
        if (HasSelection && _tool is not null)
        {
            if (_selection.Contains(p)) StartDrawing(p);
            return;
        }

        // A press on a handle or inside the selection edits it; anywhere else starts a new
        // selection at the point, while earlier drawings stay in Ink and _drawings.
        var handle = HasSelection ? Geometry.HitTest(ToBox(_selection), p.X, p.Y) : Handle.None;
        if (handle != Handle.None)
        {
            _mode = DragMode.EditSelection;
            _dragHandle = handle;
            _dragOriginal = ToBox(_selection);
        }
        else
        {
            _mode = DragMode.NewSelection;
            _selection = new System.Windows.Rect(p, p);
        }
        _dragStart = p;
        // The bars and hint are hidden while dragging, and capturing the mouse keeps moves and the
        // release coming even outside the window.
        SetBarsVisible(false);
        Hint.Visibility = Visibility.Collapsed;
        CaptureMouse();
        UpdateSelectionVisuals();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(Layer);
        switch (_mode)
        {
            case DragMode.None:
                UpdateCursor(p);
                return;

            case DragMode.NewSelection:
                // Rect built from two points normalizes itself, so dragging up and left works:
                // start (200,150), pointer (50,40) gives X=50, Y=40, W=150, H=110.
                p = new System.Windows.Point(Math.Clamp(p.X, 0, ActualWidth), Math.Clamp(p.Y, 0, ActualHeight));
                _selection = new System.Windows.Rect(_dragStart, p);
                break;

            case DragMode.EditSelection:
                // Geometry.Drag receives the snapshot, the handle, the total pointer offset and
                // the window size as the limit.
                _selection = ToRect(Geometry.Drag(_dragOriginal, _dragHandle, p.X - _dragStart.X, p.Y - _dragStart.Y, ActualWidth, ActualHeight));
                break;

            case DragMode.Drawing:
                UpdateDrawing(p);
                return;
        }
        UpdateSelectionVisuals();
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        // A release with no press handled by the overlay is ignored.
        if (_mode == DragMode.None) return;
        var mode = _mode;
        _mode = DragMode.None;
        ReleaseMouseCapture();

        if (mode == DragMode.Drawing)
        {
            FinishDrawing();
            return;
        }

        // Size is judged in physical pixels; a selection that is too small is dropped and the hint
        // comes back.
        var rect = ToPhysical(_selection);
        if (ImageSizing.IsTooSmall(rect.Width, rect.Height))
        {
            _selection = System.Windows.Rect.Empty;
            UpdateSelectionVisuals();
            Hint.Visibility = Visibility.Visible;
            return;
        }
        UpdateSelectionVisuals();
        ShowBars();
    }

    /// <summary>
    /// Right click raises Cancelled at once; selection and drawings are left for the host to deal
    /// with.
    /// </summary>
    private void OnRightClick(object sender, MouseButtonEventArgs e) => Cancelled?.Invoke();

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_tool is null) return;
        // Only the sign of Delta is used, so each wheel notch moves the width by exactly 1;
        // existing shapes keep their width and only the size label is refreshed.
        _thickness = Math.Clamp(_thickness + Math.Sign(e.Delta), 1, 12);
        UpdateSelectionVisuals();
    }

    private void UpdateCursor(System.Windows.Point p)
    {
        // Without a selection the cursor is always a cross; over a visible bar with a selection it
        // is an arrow.
        if (!HasSelection || IsOverBars()) { Cursor = HasSelection && IsOverBars() ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.Cross; return; }
        if (_tool is not null)
        {
            // With a tool active: arrow outside the selection, I-beam for text, cross for drawing.
            Cursor = !_selection.Contains(p) ? System.Windows.Input.Cursors.Arrow
                   : _tool == "Text" ? System.Windows.Input.Cursors.IBeam : System.Windows.Input.Cursors.Cross;
            return;
        }
        Cursor = Geometry.HitTest(ToBox(_selection), p.X, p.Y) switch
        {
            Handle.Move => System.Windows.Input.Cursors.SizeAll,
            Handle.TopLeft or Handle.BottomRight => System.Windows.Input.Cursors.SizeNWSE,
            Handle.TopRight or Handle.BottomLeft => System.Windows.Input.Cursors.SizeNESW,
            Handle.Left or Handle.Right => System.Windows.Input.Cursors.SizeWE,
            Handle.Top or Handle.Bottom => System.Windows.Input.Cursors.SizeNS,
            _ => System.Windows.Input.Cursors.Cross,
        };
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // While the text box has focus only Escape and plain Enter are taken; Shift+Enter and
        // every other key reach the box, which accepts returns for new lines.
        if (_editor?.IsKeyboardFocusWithin == true)
        {
            if (e.Key == Key.Escape)
            {
                CancelText(); e.Handled = true;
            }
            else if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                CommitText(); e.Handled = true;
            }
            return;
        }

        // Outside text editing, Escape closes the overlay whether or not there is a selection.
        if (e.Key == Key.Escape) { Cancelled?.Invoke(); e.Handled = true; return; }

        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        // Ctrl+A and Ctrl+Z work even before a selection exists.
        if (ctrl && e.Key == Key.A) { SelectFullScreen(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.Z) { Undo(); e.Handled = true; return; }
        // The remaining shortcuts need a finished selection and no drag in progress.
        if (!HasSelection || _mode != DragMode.None) return;
        // Marked handled up front and reset at the end, so keys that match no case still reach
        // other handlers.
        e.Handled = true;

        switch (e.Key)
        {
            // C has no Ctrl check, so both C and Ctrl+C copy; Save needs Ctrl+S, and T or Enter
            // without Ctrl extract text.
            case Key.C: Output(OverlayOutput.Copy); return;
            case Key.S when ctrl: Output(OverlayOutput.Save); return;
            case Key.T or Key.Enter when !ctrl: Choose(SnapAction.ExtractText); return;
            case Key.D when !ctrl: Choose(SnapAction.Describe); return;
            case Key.R when !ctrl: Choose(SnapAction.Ocr); return;
            case Key.P when !ctrl: Choose(SnapAction.WriteMePrompt); return;
            case Key.A when !ctrl: Choose(SnapAction.WriteMePromptArabic); return;
            case Key.I when !ctrl && ImageAiButton.Visibility == Visibility.Visible: Output(OverlayOutput.ImageAi); return;
            case Key.V when !ctrl && RecordButton.Visibility == Visibility.Visible: Record(); return;
            case Key.Q when !ctrl && ChatButton.Visibility == Visibility.Visible: Output(OverlayOutput.Chat); return;
        }
        e.Handled = false;
    }

    private void OnExtract(object s, RoutedEventArgs e) => Choose(SnapAction.ExtractText);
    private void OnDescribe(object s, RoutedEventArgs e) => Choose(SnapAction.Describe);
    private void OnRead(object s, RoutedEventArgs e) => Choose(SnapAction.Ocr);
    private void OnImageAi(object s, RoutedEventArgs e) => Output(OverlayOutput.ImageAi);
    private void OnRecord(object s, RoutedEventArgs e) => Record();
    private void OnChat(object s, RoutedEventArgs e) => Output(OverlayOutput.Chat);

    /// <summary>Hands the selected region, in screen coordinates, to the recorder.</summary>
    private void Record()
    {
        if (!HasSelection) return;
        // Converted to physical pixels, clipped to the monitor, rejected below 16 pixels on either
        // side, then shifted to screen space: a monitor at X=1920 turns (100,50,400,300) into
        // (2020,50,400,300).
        var crop = ToPhysical(_selection);
        crop.Intersect(new System.Drawing.Rectangle(0, 0, _shot.Bounds.Width, _shot.Bounds.Height));
        if (crop.Width < 16 || crop.Height < 16) return;
        crop.Offset(_shot.Bounds.X, _shot.Bounds.Y);
        RecordRequested?.Invoke(this, crop);
    }

    private void OnPrompt(object s, RoutedEventArgs e) => Choose(SnapAction.WriteMePrompt);
    private void OnPromptArabic(object s, RoutedEventArgs e) => Choose(SnapAction.WriteMePromptArabic);

    private void OnCopyImage(object s, RoutedEventArgs e) => Output(OverlayOutput.Copy);

    private void OnSave(object sender, RoutedEventArgs e) => Output(OverlayOutput.Save);

    private void OnCancel(object sender, RoutedEventArgs e) => Cancelled?.Invoke();

    private void OnUndo(object sender, RoutedEventArgs e) => Undo();

    private void OnFullScreen(object sender, RoutedEventArgs e) => SelectFullScreen();

    private void OnTool(object sender, RoutedEventArgs e)
    {
        CommitText();
        var tool = (string)((Button)sender).Tag!;
        // Pressing the active tool again turns it off; the highlight follows _tool, and focus
        // returns to the window so shortcuts keep working.
        _tool = _tool == tool ? null : tool;
        foreach (var b in ToolButtons())
            b.Background = (string)b.Tag! == _tool ? ActiveToolBrush : System.Windows.Media.Brushes.Transparent;
        UpdateSelectionVisuals();
        Keyboard.Focus(this);
    }

    private void OnColor(object sender, RoutedEventArgs e)
    {
        // The chosen color is read from the swatch's own SolidColorBrush background and also
        // recolors text that is still being typed.
        _color = ((SolidColorBrush)((Button)sender).Background).Color;
        if (_editor is not null) _editor.Foreground = Frozen(_color);
        HighlightSwatch();
        // Focus goes back to the open editor if there is one, so typing continues after picking a
        // color.
        Keyboard.Focus(_editor ?? (System.Windows.IInputElement)this);
    }

    private IEnumerable<Button> ToolButtons() =>
        ((StackPanel)ToolBar.Child).Children.OfType<Button>().Where(b => b.Tag is string);

    private void HighlightSwatch()
    {
        foreach (var b in Swatches.Children.OfType<Button>())
        {
            // Exact color equality decides the highlight, so only a swatch whose brush matches
            // _color exactly is marked.
            var selected = ((SolidColorBrush)b.Background).Color == _color;
            b.BorderBrush = selected ? System.Windows.Media.Brushes.White
                          : Frozen(System.Windows.Media.Color.FromArgb(0x55, 0xEA, 0xF1, 0xFF));
            b.BorderThickness = new System.Windows.Thickness(selected ? 2 : 1);
        }
    }

    #endregion

    #region Drawing

    private void StartDrawing(System.Windows.Point p)
    {
        // The text tool opens an editor instead of making a shape.
        if (_tool == "Text") { StartText(p); return; }
        var color = Frozen(_color);
        // The marker uses a translucent copy of the color and a width of at least 12 or five times
        // the thickness, so thickness 3 gives 15.
        _current = _tool switch
        {
            "Pen" => new Polyline { Stroke = color, StrokeThickness = _thickness, Points = { p } },
            "Marker" => new Polyline { Stroke = Frozen(System.Windows.Media.Color.FromArgb(0x70, _color.R, _color.G, _color.B)), StrokeThickness = Math.Max(12, _thickness * 5), Points = { p } },
            "Line" => new Line { Stroke = color, StrokeThickness = _thickness, X1 = p.X, Y1 = p.Y, X2 = p.X, Y2 = p.Y },
            "Arrow" => new System.Windows.Shapes.Path { Stroke = color, Fill = color, StrokeThickness = _thickness },
            _ => new System.Windows.Shapes.Rectangle { Stroke = color, StrokeThickness = _thickness, RadiusX = 2, RadiusY = 2 },
        };
        // Shapes ignore hit testing so the window keeps receiving the mouse while they grow under
        // the pointer.
        _current.StrokeLineJoin = PenLineJoin.Round;
        _current.StrokeStartLineCap = _current.StrokeEndLineCap = PenLineCap.Round;
        _current.IsHitTestVisible = false;
        Ink.Children.Add(_current);
        _dragStart = p;
        _mode = DragMode.Drawing;
        CaptureMouse();
        // Called at once so the shape has its starting geometry before the first move.
        UpdateDrawing(p);
    }

    private void UpdateDrawing(System.Windows.Point p)
    {
        switch (_current)
        {
            // Freehand strokes keep every pointer position; only lines and arrows honor Shift
            // snapping.
            case Polyline line: line.Points.Add(p); return;
            case Line line:
                var snapped = SnapAngle(p);
                line.X2 = snapped.X; line.Y2 = snapped.Y;
                return;
            case System.Windows.Shapes.Path arrow:
                arrow.Data = ArrowGeometry(_dragStart, SnapAngle(p), arrow.StrokeThickness);
                return;
            case System.Windows.Shapes.Rectangle rect:
                // Rect from two points normalizes any drag direction before the rectangle is
                // placed on the canvas.
                var r = new System.Windows.Rect(_dragStart, p);
                Canvas.SetLeft(rect, r.X); Canvas.SetTop(rect, r.Y);
                rect.Width = r.Width; rect.Height = r.Height;
                return;
        }
    }

    private void FinishDrawing()
    {
        if (_current is null) return;
        // Tiny shapes from a bare click are thrown away, but a one-point stroke gets a second
        // point from AddDot and is kept as a dot.
        var tooSmall = _current switch
        {
            Polyline line => line.Points.Count < 2 && AddDot(line),
            Line line => Math.Abs(line.X2 - line.X1) + Math.Abs(line.Y2 - line.Y1) < 2,
            System.Windows.Shapes.Path arrow => arrow.Data is null || arrow.Data.Bounds.Width + arrow.Data.Bounds.Height < 4,
            System.Windows.Shapes.Rectangle rect => rect.Width < 2 || rect.Height < 2,
            _ => false,
        };
        // Discarded shapes leave Ink; kept ones join _drawings so Undo and Render see them.
        if (tooSmall) Ink.Children.Remove(_current);
        else _drawings.Add(_current);
        _current = null;
    }

    private static bool AddDot(Polyline line)
    {
        var p = line.Points[0];
        // The 0.1 offset gives the polyline a length so its round caps draw a dot; returning false
        // marks it as not too small.
        line.Points.Add(new System.Windows.Point(p.X + 0.1, p.Y + 0.1));
        return false;
    }

    private System.Windows.Point SnapAngle(System.Windows.Point p)
    {
        // Without Shift the point is used as is; with Shift the direction snaps to the nearest 45
        // degrees and the length is kept: from (0,0) toward (100,30) the result is about
        // (104.4,0).
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return p;
        double dx = p.X - _dragStart.X, dy = p.Y - _dragStart.Y;
        var step = Math.PI / 4;
        var angle = Math.Round(Math.Atan2(dy, dx) / step) * step;
        var length = Math.Sqrt((dx * dx) + (dy * dy));
        return new System.Windows.Point(_dragStart.X + (length * Math.Cos(angle)), _dragStart.Y + (length * Math.Sin(angle)));
    }

    private static StreamGeometry ArrowGeometry(System.Windows.Point from, System.Windows.Point to, double thickness)
    {
        // Head length is at least 12 or four times the stroke width.
        var head = Math.Max(12, thickness * 4);
        var (left, right) = Geometry.ArrowHead(from.X, from.Y, to.X, to.Y, head, 28);
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            // The shaft stops at the midpoint of the head's base, so it does not show through the
            // tip.
            var back = ((left.X + right.X) / 2, (left.Y + right.Y) / 2);
            // The first figure is an open, unfilled shaft; the second is a closed triangle that
            // the Path's Fill paints solid.
            ctx.BeginFigure(from, false, false);
            ctx.LineTo(new System.Windows.Point(back.Item1, back.Item2), true, false);
            ctx.BeginFigure(to, true, true);
            ctx.LineTo(new System.Windows.Point(left.X, left.Y), true, true);
            ctx.LineTo(new System.Windows.Point(right.X, right.Y), true, true);
        }
        g.Freeze();
        return g;
    }

    private void StartText(System.Windows.Point p)
    {
        // Font size grows with thickness: the default 3 gives 20.
        var size = 14 + (_thickness * 2);
        var box = new TextBox
        {
            Foreground = Frozen(_color),
            CaretBrush = System.Windows.Media.Brushes.White,
            Background = Frozen(System.Windows.Media.Color.FromArgb(0x55, 0x05, 0x08, 0x12)),
            BorderBrush = Frozen(System.Windows.Media.Color.FromArgb(0x99, 0xEA, 0xF1, 0xFF)),
            BorderThickness = new System.Windows.Thickness(1),
            Padding = new System.Windows.Thickness(2),
            FontSize = size,
            FontFamily = (System.Windows.Media.FontFamily)FindResource("RfBrandFont"),
            MinWidth = 60, MinHeight = 0, AcceptsReturn = true,
        };
        _editor = box;
        // Arabic text flows right to left, everything else left to right.
        _editor.TextChanged += (_, __) =>
        {
            if (_editor is not null)
                _editor.FlowDirection = TextTools.GuessLanguage(_editor.Text) == "ar"
                    ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
        };
        Canvas.SetLeft(_editor, p.X);
        // The box starts three quarters of the font size above the click, 15 units for size 20.
        Canvas.SetTop(_editor, p.Y - (size * 0.75));
        Layer.Children.Add(_editor);
        // Focus waits for Loaded, after the box has joined the visual tree.
        _editor.Loaded += (s, _) => Keyboard.Focus((TextBox)s);
    }

    /// <summary>Moves the typed text into the ink so it is part of the final image.</summary>
    private void CommitText()
    {
        if (_editor is null) return;
        // The field is cleared before removal so a second call does nothing; whitespace-only text
        // leaves no trace.
        var box = _editor;
        _editor = null;
        Layer.Children.Remove(box);
        Keyboard.Focus(this);
        if (string.IsNullOrWhiteSpace(box.Text)) return;

        var text = new TextBlock
        {
            Text = box.Text, Foreground = box.Foreground, FontSize = box.FontSize,
            FontFamily = box.FontFamily, FlowDirection = box.FlowDirection, IsHitTestVisible = false,
        };
        // Offset 3 equals the box's 1-unit border plus 2-unit padding, so the text stays where it
        // was typed.
        Canvas.SetLeft(text, Canvas.GetLeft(box) + 3);
        Canvas.SetTop(text, Canvas.GetTop(box) + 3);
        // Added to both Ink and _drawings, so Undo and Render treat text like any shape.
        Ink.Children.Add(text);
        _drawings.Add(text);
    }

    private void CancelText()
    {
        if (_editor is null) return;
        Layer.Children.Remove(_editor);
        _editor = null;
        Keyboard.Focus(this);
    }

    private void Undo()
    {
        // An open editor is discarded first; only the next Undo removes a drawing.
        if (_editor is not null) { CancelText(); return; }
        if (_drawings.Count > 0)
        {
            Ink.Children.Remove(_drawings[^1]);
            _drawings.RemoveAt(_drawings.Count - 1);
        }
    }

    #endregion

    #region Output

    private void Choose(SnapAction action)
    {
        if (!HasSelection) return;
        var rendered = Render();
        // Render returns null when the clipped crop is empty, and then no event is raised.
        if (rendered is { } r) Chosen?.Invoke(this, action, r.Png, r.Crop.Size);
    }

    private void Output(OverlayOutput output)
    {
        if (!HasSelection) return;
        var rendered = Render();
        if (rendered is { } r) OutputRequested?.Invoke(this, output, r.Png);
    }

    /// <summary>
    /// The selected region, screenshot plus annotations, as PNG. When nothing was
    /// drawn the raw crop goes out untouched.
    /// </summary>
    private (byte[] Png, System.Drawing.Rectangle Crop)? Render()
    {
        // Committing first puts text that is still being typed into the output.
        CommitText();
        var crop = ToPhysical(_selection);
        // Clipped to the monitor's own pixel area, so a selection at the edge cannot reach outside
        // the screenshot.
        crop.Intersect(new System.Drawing.Rectangle(0, 0, _shot.Bounds.Width, _shot.Bounds.Height));
        if (crop.Width <= 0 || crop.Height <= 0) return null;

        // With no annotations the screenshot is cropped directly, with no extra rendering.
        if (_drawings.Count == 0)
            return (_shot.CropPng(crop), crop);

        var width = _shot.Bounds.Width;
        var height = _shot.Bounds.Height;
        // The DPI maps layout units to physical pixels: 3840 pixels over 1920 units gives 192 DPI,
        // so the ink lines up with the screenshot pixel for pixel.
        var inkBitmap = new RenderTargetBitmap(width, height, 96d * width / ActualWidth, 96d * height / ActualHeight, PixelFormats.Pbgra32);
        inkBitmap.Render(Ink);

        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.NearestNeighbor);
        using (var dc = visual.RenderOpen())
        {
            // Shifting by the crop origin puts the selected region at the top left of a crop-sized
            // bitmap, where at 96 DPI one unit is one pixel.
            dc.PushTransform(new TranslateTransform(-crop.X, -crop.Y));
            // Screenshot and ink are drawn in that order, so annotations end up on top.
            dc.DrawImage(_shot.Source, new System.Windows.Rect(0, 0, width, height));
            dc.DrawImage(inkBitmap, new System.Windows.Rect(0, 0, width, height));
        }
        var cropped = new RenderTargetBitmap(crop.Width, crop.Height, 96, 96, PixelFormats.Pbgra32);
        cropped.Render(visual);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(cropped));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return (ms.ToArray(), crop);
    }

    private void SelectFullScreen()
    {
        CommitText();
        // The full window in layout units, which ToPhysical turns into the whole monitor.
        _selection = new System.Windows.Rect(0, 0, ActualWidth, ActualHeight);
        Hint.Visibility = Visibility.Collapsed;
        UpdateSelectionVisuals();
        ShowBars();
    }

    #endregion

    #region Geometry and visuals

    private bool IsOverBars() =>
        (ActionBar.Visibility == Visibility.Visible && ActionBar.IsMouseOver)
        || (ToolBar.Visibility == Visibility.Visible && ToolBar.IsMouseOver);

    private void SetBarsVisible(bool visible) =>
        ActionBar.Visibility = ToolBar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    private System.Drawing.Rectangle ToPhysical(System.Windows.Rect r)
    {
        if (r.IsEmpty) return System.Drawing.Rectangle.Empty;
        // The scale is physical pixels per layout unit; Max(1.0) avoids dividing by zero before
        // layout.
        var scaleX = _shot.Bounds.Width / Math.Max(1.0, ActualWidth);
        var scaleY = _shot.Bounds.Height / Math.Max(1.0, ActualHeight);
        // Each part is rounded on its own: at scale 2, (10.3, 20, 100.2, 50) becomes (21, 40, 200,
        // 100).
        return new System.Drawing.Rectangle(
            (int)Math.Round(r.X * scaleX), (int)Math.Round(r.Y * scaleY),
            (int)Math.Round(r.Width * scaleX), (int)Math.Round(r.Height * scaleY));
    }

    private static Box ToBox(System.Windows.Rect r) => new(r.X, r.Y, r.Width, r.Height);
    private static System.Windows.Rect ToRect(Box b) => new(b.X, b.Y, b.Width, b.Height);

    private void UpdateSelectionVisuals()
    {
        var has = HasSelection;
        // Handles show only without a tool and not while a new selection is being dragged.
        Selection.Visibility = SizeLabel.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        Handles.Visibility = has && _tool is null && _mode != DragMode.NewSelection ? Visibility.Visible : Visibility.Collapsed;
        // Ink is clipped to the selection, so annotations outside it are hidden, and all ink is
        // hidden when there is no selection.
        Ink.Clip = has ? new System.Windows.Media.RectangleGeometry(_selection) : System.Windows.Media.Geometry.Empty;

        if (has)
        {
            Canvas.SetLeft(Selection, _selection.X);
            Canvas.SetTop(Selection, _selection.Y);
            Selection.Width = _selection.Width;
            Selection.Height = _selection.Height;

            var phys = ToPhysical(_selection);
            // The label shows the physical size, plus the stroke size while a tool is active.
            SizeText.Text = _tool is null ? $"{phys.Width} × {phys.Height}" : $"{phys.Width} × {phys.Height} · size {_thickness:0}";
            Canvas.SetLeft(SizeLabel, _selection.X);
            // The label sits 24 units above the selection, or just inside its top when it is
            // closer than that to the window edge.
            Canvas.SetTop(SizeLabel, _selection.Y >= 24 ? _selection.Y - 24 : _selection.Y + 4);
            UpdateHandles();
        }
        UpdateDim();
    }

    private void UpdateHandles()
    {
        // The eight handle squares are made once and then only moved.
        if (Handles.Children.Count == 0)
        {
            for (int i = 0; i < 8; i++)
                Handles.Children.Add(new System.Windows.Shapes.Rectangle
                {
                    Width = 8, Height = 8,
                    Fill = System.Windows.Media.Brushes.White,
                    Stroke = Frozen(System.Windows.Media.Color.FromRgb(0x5B, 0x8C, 0xFF)),
                    StrokeThickness = 1.5, RadiusX = 2, RadiusY = 2,
                });
        }
        var r = _selection;
        // Order: top-left, top-middle, top-right, right-middle, bottom-right, bottom-middle,
        // bottom-left, left-middle; subtracting 4 centers each 8-unit square on its point.
        System.Windows.Point[] points =
        [
            r.TopLeft, new(r.X + r.Width / 2, r.Y), r.TopRight,
            new(r.Right, r.Y + r.Height / 2), r.BottomRight,
            new(r.X + r.Width / 2, r.Bottom), r.BottomLeft,
            new(r.X, r.Y + r.Height / 2),
        ];
        for (int i = 0; i < 8; i++)
        {
            Canvas.SetLeft(Handles.Children[i], points[i].X - 4);
            Canvas.SetTop(Handles.Children[i], points[i].Y - 4);
        }
    }

    private void UpdateDim()
    {
        // Dim is the full window minus the selection; the size floor of 1 keeps the geometry valid
        // before layout.
        var full = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, Math.Max(ActualWidth, 1), Math.Max(ActualHeight, 1)));
        Dim.Data = HasSelection
            ? new System.Windows.Media.CombinedGeometry(System.Windows.Media.GeometryCombineMode.Exclude, full, new System.Windows.Media.RectangleGeometry(_selection))
            : full;
    }

    private void ShowBars()
    {
        SetBarsVisible(true);
        // Layout is forced so the bars' ActualWidth and ActualHeight are valid right after they
        // become visible.
        ActionBar.UpdateLayout();
        ToolBar.UpdateLayout();

        double width = ActionBar.ActualWidth, height = ActionBar.ActualHeight;
        // The action bar lines up with the selection's right edge, 8 units from the window edges;
        // it goes below if it fits, else above, else inside the bottom.
        var x = Math.Clamp(_selection.Right - width, 8, Math.Max(8, ActualWidth - width - 8));
        double below = _selection.Bottom + 10;
        var y = below + height < ActualHeight - 8 ? below : _selection.Top - height - 10;
        if (y < 8) y = Math.Max(8, _selection.Bottom - height - 8);
        Canvas.SetLeft(ActionBar, x);
        Canvas.SetTop(ActionBar, y);

        double tw = ToolBar.ActualWidth, th = ToolBar.ActualHeight;
        // The tool bar goes right of the selection if it fits, else left of it, else inside the
        // right edge, with its top at the selection's top and clamped on screen.
        var tx = _selection.Right + 10 + tw < ActualWidth - 8 ? _selection.Right + 10
                 : _selection.Left - tw - 10 > 8 ? _selection.Left - tw - 10
                 : Math.Max(8, _selection.Right - tw - 8);
        var ty = Math.Clamp(_selection.Top, 8, Math.Max(8, ActualHeight - th - 8));
        Canvas.SetLeft(ToolBar, tx);
        Canvas.SetTop(ToolBar, ty);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // The dim geometry depends on ActualWidth and ActualHeight, so it is rebuilt when they
        // change.
        UpdateDim();
    }

    private static readonly System.Windows.Media.Brush ActiveToolBrush = Frozen(System.Windows.Media.Color.FromRgb(43, 63, 115));

    private static System.Windows.Media.SolidColorBrush Frozen(System.Windows.Media.Color color)
    {
        // Freezing makes the brush read-only, so the shared static ActiveToolBrush cannot be
        // changed by any button that uses it.
        var brush = new System.Windows.Media.SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    #endregion
}
