/*
 * Turns mouse and keyboard input on a one-dimensional table's value row and axis headers into
 * selection, editing and copy/paste calls on the view model, and draws the table as a curve on a
 * canvas. A single click on a cell starts a selection, and dragging extends it while the mouse is
 * captured. A double-click or typing a number opens a cell editor, and a double-click on an axis
 * header opens a header editor. Both editors commit on Enter or lost focus and cancel on Escape.
 * The curve is rebuilt on load, on canvas resize and whenever the view model raises
 * CurveInvalidated, which is subscribed only while the control is loaded.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ObreLix.ViewModels.Tables;

namespace ObreLix.Views;

/// <summary>
/// Interaction logic for OneDimTablesView.xaml
/// </summary>
public partial class OneDimTablesView : UserControl
{
    private readonly OneDimTablesViewModel _vm;
    /// <summary>
    /// True only between a single-click press on a cell and the next mouse-up; ValueRow_MouseMove
    /// ignores movement otherwise.
    /// </summary>
    private bool _dragging;

    /// <summary>
    /// Frozen so one read-only instance can be shared as a static across every control and thread.
    /// </summary>
    private static readonly Brush CurveStroke  = Frozen(0x37, 0x8A, 0xDD);
    private static readonly Brush PointFill    = Frozen(0x37, 0x8A, 0xDD);
    private static readonly Brush PointActive  = Frozen(0xFF, 0x2B, 0xD6);

    public OneDimTablesView(OneDimTablesViewModel vm)
    {
        _vm = vm;
        // DataContext is set before InitializeComponent so bindings created from the XAML resolve
        // against the view model from the start.
        DataContext = vm;
        InitializeComponent();
        Loaded += OnViewLoaded;
        Unloaded += OnViewUnloaded;
    }

    private void OnViewLoaded(object sender, RoutedEventArgs e)
    {
        // Redraw the curve whenever the VM reports that its data changed.
        if (_vm is not null)
        {
            // Removing before adding keeps a single subscription if Loaded fires more than once,
            // so each change is drawn only once.
            _vm.CurveInvalidated -= OnCurveInvalidated;
            _vm.CurveInvalidated += OnCurveInvalidated;
        }
        // Deferred so layout has measured the canvas before the first draw.
        Dispatcher.BeginInvoke(new Action(RedrawCurve),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnViewUnloaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing on unload stops the view model's event from holding a reference to this
        // control and redrawing a detached canvas.
        if (_vm is not null)
            _vm.CurveInvalidated -= OnCurveInvalidated;
    }

    private void ValueRow_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // The clicked element may be a child inside the cell template; CellFromSource walks up to
        // the element carrying the cell view model.
        var cell = CellFromSource(e.OriginalSource);
        if (cell is null)
            return;

        // A double-click opens the editor without starting a drag or capturing the mouse.
        if (e.ClickCount == 2)
        {
            _vm?.BeginSelection(cell);
            _vm?.BeginEdit(null);
            e.Handled = true;
        }
        else
        {
            _vm?.BeginSelection(cell);
            _dragging = true;
            // Capture keeps MouseMove and MouseUp arriving at the host even after the pointer
            // leaves it, so the drag always ends.
            ValueRowHost.CaptureMouse();
        }
    }

    private void ValueRow_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging)
            return;
        // The position is taken relative to the host because CellAtPoint hit-tests against it; a
        // point over a gap yields null and leaves the selection unchanged.
        var cell = CellAtPoint(e.GetPosition(ValueRowHost));
        if (cell is not null)
            _vm?.ExtendSelection(cell);
    }

    private void ValueRow_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragging)
        {
            _dragging = false;
            ValueRowHost.ReleaseMouseCapture();
        }
        // Park keyboard focus on the row host (unless an editor took it).
        if (_vm is { EditingCell: null, EditingHeader: null })
            Keyboard.Focus(ValueRowHost);
    }

    private void ValueRow_RightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var cell = CellFromSource(e.OriginalSource);
        if (cell is null)
            return;
        // Right-click outside the selection starts a new one; inside an
        // existing selection it keeps it (so the context menu acts on the
        // whole block, Excel-style).
        if (!cell.IsSelected)
            _vm?.BeginSelection(cell);
    }

    private void ValueRow_KeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+C and Ctrl+V are left to the text box while a cell is being edited or any text box
        // has focus.
        if (_vm?.EditingCell is not null || Keyboard.FocusedElement is TextBox)
            return;
        // Exact comparison, so Ctrl held together with Shift or Alt does not trigger copy or
        // paste.
        if (Keyboard.Modifiers != ModifierKeys.Control)
            return;

        if (e.Key == Key.C)
        {
            _vm?.CopySelectionCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.V)
        {
            _vm?.PasteToSelectionCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void ValueRow_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Excel-style: typing a number starts editing the selected cell with
        // that text, unless an editor or text box already has focus.
        if (_vm?.SelectedCell is null || _vm.EditingCell is not null)
            return;
        if (Keyboard.FocusedElement is TextBox)
            return;
        if (string.IsNullOrEmpty(e.Text))
            return;
        // Only the first character decides: "7", "-" or "." starts an edit and "a" passes through,
        // while the whole text becomes the editor's initial content.
        char c = e.Text[0];
        if (char.IsDigit(c) || c == '-' || c == '.')
        {
            _vm.BeginEdit(e.Text);
            e.Handled = true;
        }
    }

    private void Editor_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Focusing here and moving the caret to the end lets typing continue after any seeded
        // text; after "7" the caret sits at index 1.
        if (sender is TextBox box && box.IsVisible)
        {
            box.Focus();
            box.CaretIndex = box.Text.Length;
        }
    }

    private void Editor_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            _vm?.CommitEdit();
            e.Handled = true;
            // Returning focus to the row host keeps Ctrl+C/V and type-to-edit working once the
            // editor closes.
            ValueRowHost.Focus();
        }
        else if (e.Key == Key.Escape)
        {
            _vm?.CancelEdit();
            e.Handled = true;
            ValueRowHost.Focus();
        }
    }

    private void Editor_LostFocus(object sender, RoutedEventArgs e)
    {
        // Clicking elsewhere commits rather than cancels, and only while EditingCell is still set.
        if (_vm?.EditingCell is not null)
            _vm.CommitEdit();
    }

    private void SetValue_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter applies the command only when CanExecute allows it; otherwise the key passes on
        // unhandled.
        if (e.Key == Key.Enter && _vm?.ApplySetValueCommand.CanExecute(null) == true)
        {
            _vm.ApplySetValueCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void Axis_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // The header comes from the clicked element's DataContext, and single clicks pass through
        // untouched.
        if (e.ClickCount == 2 &&
            sender is FrameworkElement fe &&
            fe.DataContext is AxisHeaderViewModel header)
        {
            _vm?.BeginAxisEdit(header);
            e.Handled = true;
        }
    }

    private void AxisEditor_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box ||
            box.DataContext is not AxisHeaderViewModel header)
            return;

        if (e.Key == Key.Enter)
        {
            _vm?.CommitAxisEdit(header);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            _vm?.CancelAxisEdit(header);
            e.Handled = true;
        }
    }

    private void AxisEditor_LostFocus(object sender, RoutedEventArgs e)
    {
        // Commits only a header whose IsEditing is still true when focus leaves.
        if (sender is TextBox box &&
            box.DataContext is AxisHeaderViewModel { IsEditing: true } header)
            _vm?.CommitAxisEdit(header);
    }

    private void CurveCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        => RedrawCurve();

    /// <summary>
    /// Invoke runs the redraw on the UI thread and waits for it, so the event can be raised from
    /// another thread.
    /// </summary>
    private void OnCurveInvalidated()
        => Dispatcher.Invoke(RedrawCurve);

    private void RedrawCurve()
    {
        if (_vm is null || CurveCanvas is null)
            return;

        // Every redraw rebuilds all shapes, and clearing first leaves the canvas empty when an
        // early return below skips drawing.
        CurveCanvas.Children.Clear();

        var headers = _vm.AxisHeaders;
        var cells = _vm.Cells;
        // Header i is paired with cell i, extra entries in the longer list are ignored, and fewer
        // than two points draw nothing.
        int n = Math.Min(headers.Count, cells.Count);
        if (n < 2)
            return;

        double w = CurveCanvas.ActualWidth;
        double h = CurveCanvas.ActualHeight;
        // ActualWidth and ActualHeight are zero before layout, which is why the first draw is
        // deferred on load.
        if (w <= 1 || h <= 1)
            return;

        // The 16-pixel margin keeps edge dots fully visible; a canvas 32 pixels or less in either
        // direction draws nothing.
        const double pad = 16;
        double x0 = pad, x1 = w - pad;
        double y0 = pad, y1 = h - pad;   // canvas y grows downward
        if (x1 <= x0 || y1 <= y0)
            return;

        var xs = new double[n];
        var ys = new double[n];
        for (int i = 0; i < n; i++)
        {
            xs[i] = headers[i].Value;
            ys[i] = cells[i].RawValue;
        }

        double xmin = Min(xs), xmax = Max(xs);
        double ymin = Min(ys), ymax = Max(ys);
        // A flat series would divide by zero, so the range is widened by 1; all values 5.0 give a
        // range of 5..6 and plot along the bottom edge.
        if (xmax <= xmin) xmax = xmin + 1;
        if (ymax <= ymin) ymax = ymin + 1;

        // Linear map to pixels with y inverted so larger values sit higher: with width 232 and x
        // data 0..100, a value of 50 maps to 16 + 0.5 × 200 = 116.
        Point Map(int i) => new(
            x0 + ((xs[i] - xmin) / (xmax - xmin)) * (x1 - x0),
            y1 - ((ys[i] - ymin) / (ymax - ymin)) * (y1 - y0));

        var line = new Polyline
        {
            Stroke = CurveStroke,
            StrokeThickness = 2,
        };
        for (int i = 0; i < n; i++)
            line.Points.Add(Map(i));
        CurveCanvas.Children.Add(line);

        for (int i = 0; i < n; i++)
        {
            // Selected cells get larger, differently coloured dots, so the curve mirrors the row's
            // selection as of this redraw.
            bool active = cells[i].IsSelected;
            var dot = new Ellipse
            {
                Width = active ? 9 : 6,
                Height = active ? 9 : 6,
                Fill = active ? PointActive : PointFill,
            };
            var p = Map(i);
            // Canvas positions are top-left corners, so half the dot size is subtracted to centre
            // each dot on its point.
            Canvas.SetLeft(dot, p.X - dot.Width / 2);
            Canvas.SetTop(dot, p.Y - dot.Height / 2);
            CurveCanvas.Children.Add(dot);
        }
    }

    private static double Min(double[] a)
    {
        // Assumes a non-empty array; RedrawCurve calls this and Max only when n is at least 2.
        double m = a[0];
        foreach (double v in a) if (v < m) m = v;
        return m;
    }

    private static double Max(double[] a)
    {
        double m = a[0];
        foreach (double v in a) if (v > m) m = v;
        return m;
    }

    /// <summary>
    /// Walks up visual parents from the source and returns the first cell view model found as a
    /// FrameworkElement's DataContext, or null at the root.
    /// </summary>
    private static TuningTableCellViewModel? CellFromSource(object src)
    {
        var d = src as DependencyObject;
        while (d is not null)
        {
            if (d is FrameworkElement fe &&
                fe.DataContext is TuningTableCellViewModel cell)
                return cell;
            d = VisualTreeHelper.GetParent(d);
        }
        return null;
    }

    private TuningTableCellViewModel? CellAtPoint(Point p)
    {
        // Hit-tests the topmost visual at the point within the host, yielding null when nothing is
        // hit there.
        var hit = VisualTreeHelper.HitTest(ValueRowHost, p);
        return hit is null ? null : CellFromSource(hit.VisualHit);
    }

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var br = new SolidColorBrush(Color.FromRgb(r, g, b));
        br.Freeze();
        return br;
    }
}
