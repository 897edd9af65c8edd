using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObreLix.ViewModels.Tables;

namespace ObreLix.Views
{
    public partial class TuningTablesView : UserControl
    {
        private TuningTablesViewModel? _vm;

        // True while the left button is held down and the mouse is dragging — this is what extends a
        // block selection cell by cell, decoupled from edit mode.
        private bool _dragging;

        public TuningTablesView(TuningTablesViewModel vm)
        {
            _vm = vm;
            // DataContext is set before InitializeComponent so bindings resolve against the view
            // model as soon as they are created.
            DataContext = vm;
            InitializeComponent();
        }

        // ─── Selection (click / drag / right-click) ────────────────────────
        // Selection is independent of editing: a plain left-drag rubber-bands a block,
        // and right-click only selects (never opens the inline value box).

        /// <summary>Left button down: start a selection; a double-click on a cell opens its edit.</summary>
        private void DataRows_MouseDown(object sender, MouseButtonEventArgs e)
        {
            TuningTableCellViewModel? cell = CellFromSource(e.OriginalSource);
            // Clicks on headers or padding neither select nor start a drag.
            if (cell == null) return;           // not on a cell

            if (e.ClickCount == 2)
            {
                // Double-click enters edit. Place the anchor on the cell first
                // so a typed value overwrites just this cell.
                _vm?.BeginSelection(cell);
                _vm?.BeginEdit();
                e.Handled = true;
            }
            else
            {
                _vm?.BeginSelection(cell);
                _dragging = true;
                // Capture keeps MouseMove and MouseUp arriving here even after the pointer leaves
                // the grid, so the drag always ends and _dragging is reset.
                DataRowsHost.CaptureMouse();
            }
        }

        /// <summary>Extends the block selection as the left button is dragged across cells.</summary>
        private void DataRows_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            // Hit-tests the pointer position instead of using OriginalSource, because under
            // capture events are routed to the host rather than to the cell beneath.
            TuningTableCellViewModel? cell = CellAtPoint(e.GetPosition(DataRowsHost));
            // Over a gap or outside the grid no cell is found, so the block keeps its last extent.
            if (cell != null) _vm?.ExtendSelection(cell);
        }

        /// <summary>Releases the drag; if nothing is being edited, returns focus to the grid.</summary>
        private void DataRows_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragging)
            {
                _dragging = false;
                DataRowsHost.ReleaseMouseCapture();
            }
            // If we're not in edit mode, give the grid focus so it still receives Keys.
            if (_vm != null &&
                _vm.EditingCell == null &&
                _vm.EditingHeader == null)
            {
                Keyboard.Focus(DataRowsHost);
            }
        }

        /// <summary>Right-click selects the cell under the pointer (no editor, no resize).</summary>
        private void DataRows_RightButtonDown(object sender, MouseButtonEventArgs e)
        {
            TuningTableCellViewModel? cell = CellFromSource(e.OriginalSource);
            if (cell == null) return;
            // Right-click on an already-selected cell keeps the block selection;
            // right-click on an unselected cell collapses the selection to that cell.
            if (!cell.IsSelected)
                _vm?.BeginSelection(cell);
        }

        /// <summary>Ctrl+C copies / Ctrl+V pastes while the grid is focused.</summary>
        private void DataRows_KeyDown(object sender, KeyEventArgs e)
        {
            if (_vm?.EditingCell != null || Keyboard.FocusedElement is TextBox)
                return;                          // let editors / the set bar handle their own keys
            // This is an exact match, so Ctrl+Shift or Ctrl+Alt combinations fall through
            // unhandled.
            if (Keyboard.Modifiers != ModifierKeys.Control) return;

            if (e.Key == Key.C) { _vm?.CopySelectionCommand.Execute(null); e.Handled = true; }
            else if (e.Key == Key.V) { _vm?.PasteToSelectionCommand.Execute(null); e.Handled = true; }
        }

        /// <summary>Typing a digit / '-' / '.' while a cell is selected (and focus isn't in an editor)
        /// enters edit mode pre-seeded with the typed characters.</summary>
        private void DataRows_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // With no selected cell, typing is ignored.
            if (_vm?.SelectedCell is null) return;
            // Don't hijack typing when an editor is active or focus is in a TextBox (set bar, etc.).
            if (_vm.EditingCell != null || Keyboard.FocusedElement is TextBox) return;
            if (string.IsNullOrEmpty(e.Text)) return;
            // Only the first character is tested; the whole text is passed on as the seed.
            char c = e.Text[0];
            if (char.IsDigit(c) || c == '-' || c == '.')
            {
                _vm.BeginEdit(e.Text);
                e.Handled = true;
            }
        }

        // ─── Inline value & header editors ────────────────────────────────

        /// <summary>When an inline editor becomes visible, focus it and put the caret at the end.</summary>
        private void Editor_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is TextBox tb && tb.IsVisible)
            {
                tb.Focus();
                // The caret goes at the end so a seeded value is extended by further typing, not
                // prefixed.
                tb.CaretIndex = tb.Text.Length;
            }
        }

        /// <summary>Enter commits, Esc cancels the cell edit.</summary>
        private void Editor_KeyDown(object sender, KeyEventArgs e)
        {
            // Focus returns to the grid so Ctrl+C, Ctrl+V and typed entry keep working after the
            // edit.
            if (e.Key == Key.Enter) { _vm?.CommitEdit(); e.Handled = true; DataRowsHost.Focus(); }
            else if (e.Key == Key.Escape) { _vm?.CancelEdit(); e.Handled = true; DataRowsHost.Focus(); }
        }

        /// <summary>Losing focus commits the cell edit.</summary>
        private void Editor_LostFocus(object sender, RoutedEventArgs e)
        {
            // This commits only while an edit is open, because focus also leaves the editor when
            // Enter or Esc moves it to the grid.
            if (_vm?.EditingCell != null) _vm.CommitEdit();
        }

        /// <summary>Enter in the set bar applies the SetValue to the selection.</summary>
        private void SetValue_KeyDown(object sender, KeyEventArgs e)
        {
            // If the command can't execute, Enter is left unhandled and nothing is applied.
            if (e.Key == Key.Enter && _vm?.ApplySetValueCommand.CanExecute(null) == true)
            {
                _vm.ApplySetValueCommand.Execute(null);
                e.Handled = true;
            }
        }

        // ─── Zoom-to-fit ──────────────────────────────────────────────────

        /// <summary>
        /// Recomputes <see cref="TuningTablesViewModel.MaxZoom"/> (the zoom at which the whole grid
        /// fits the panel) after every size change. The measurement is divided by the current zoom,
        /// so it is valid regardless of the current zoom.
        /// </summary>
        private void Table_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Deferred to Loaded priority so layout has run and the ScrollViewer's extent and
            // viewport reflect the new size before they are read.
            Dispatcher.BeginInvoke(new Action(RecomputeMaxZoom),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void RecomputeMaxZoom()
        {
            if (_vm == null) return;

            // Example: an extent of 1200 at zoom 1.5 gives a natural height of 800, so a 600-high
            // viewport yields MaxZoom 0.75. Only height is considered.
            double zoom = _vm.ZoomFactor;
            double extentH = TableScroll.ExtentHeight;
            double viewportH = TableScroll.ViewportHeight;
            // Before the first layout, or while the panel is collapsed, these can be zero;
            // returning here keeps MaxZoom from becoming infinity or NaN.
            if (extentH <= 0 || viewportH <= 0 || zoom <= 0) return;

            // The surface's natural (zoom-independent) size, reconstructed from the current measurement.
            double naturalH = extentH / zoom;
            // Zoom at which the whole surface height fits the viewport.
            _vm.MaxZoom = Math.Round(viewportH / naturalH, 2);
        }

        /// <summary>Double-click an axis header to edit its breakpoint value.</summary>
        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Single clicks are not marked handled and keep routing.
            if (e.ClickCount != 2) return;                       // only handle double-clicks
            if (sender is not FrameworkElement fe || fe.DataContext is not AxisHeaderViewModel header) return;
            _vm?.BeginHeaderEdit(header);
            e.Handled = true;
        }

        /// <summary>Enter commits a header breakpoint edit; Esc cancels it.</summary>
        private void HeaderEditor_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox tb || tb.DataContext is not AxisHeaderViewModel header) return;
            if (e.Key == Key.Enter) { _vm?.CommitHeaderEdit(header); e.Handled = true; }
            else if (e.Key == Key.Escape) { _vm?.CancelHeaderEdit(header); e.Handled = true; }
        }

        /// <summary>
        /// Losing focus commits the breakpoint edit while the header is still being edited.
        /// </summary>
        private void HeaderEditor_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox tb) return;
            if (tb.DataContext is not AxisHeaderViewModel header) return;

            if (header.IsEditing) _vm?.CommitHeaderEdit(header);
        }

        /// <summary>
        /// Click a sub-cell of a multi-axis table to make it the
        /// <see cref="TuningTablesViewModel.SelectedSubCell"/>.
        /// </summary>
        private void SubCell_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not TuningTableCellViewModel cell) return;

            // Deselect the previously-picked sub-cell (if any).
            if (_vm?.SelectedSubCell != null) _vm.SelectedSubCell.IsSelected = false;
            // Deselect comes before select, so clicking the already-picked sub-cell leaves it
            // selected.
            cell.IsSelected = true;
            if (_vm != null) _vm.SelectedSubCell = cell;
        }

        // ─── Cell hit-testing (shared by click & drag) ────────────────────

        /// <summary>Walks up the source element's visual tree to its owning table cell (if any).</summary>
        private static TuningTableCellViewModel? CellFromSource(object? src)
        {
            DependencyObject? d = src as DependencyObject;
            while (d != null)
            {
                if (d is FrameworkElement fe && fe.DataContext is TuningTableCellViewModel cell)
                    return cell;
                d = VisualTreeHelper.GetParent(d);
            }
            return null;
        }

        /// <summary>Hit-tests <paramref name="p"/> (in the grid's local space) to the cell under it.</summary>
        private TuningTableCellViewModel? CellAtPoint(Point p)
        {
            HitTestResult? hit = VisualTreeHelper.HitTest(DataRowsHost, p);
            // VisualHit can be any descendant of a cell; walking up resolves it to the owning
            // cell.
            return hit == null ? null : CellFromSource(hit.VisualHit);
        }
    }
}
