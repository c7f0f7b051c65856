/*
 * Draws a scrollable table of records onto the inner panel and handles selection, sorting, column
 * resizing, column dragging and one level of expandable sub-records. UpdateColumns and
 * UpdateRecords rebuild the per-column and per-record state from ScreenContainer, then sort,
 * measure column widths, measure row heights and lay out the scroll bars in that order. Most other
 * members only read or adjust that state. Painting, hit testing and key navigation all walk
 * orderedColumns and the flattened record list, where each top-level record is followed by its
 * sub-records, and shift positions by the current scroll bar values. orderedColumns and
 * orderedRecords stay null until those update methods have run, so the updates must come before
 * painting, hit testing or input. Mouse handling is spread over mouse down, move and up: a pressed
 * header becomes either a sort click or a column drag, and a pressed size grip becomes a resize.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Model.Enums;

namespace ELVAZO.NetworkClient.WindowsFormsView.WindowsFormsContainer
{
    public partial class Container : UserControl
    {
        /// <summary>
        /// The model that supplies columns and records. Cell lists are indexed by a column's
        /// position in its Columns list, never by display position, so every cell lookup goes
        /// through Columns.IndexOf.
        /// </summary>
        private ScreenContainer screenContainer;
        /// <summary>
        /// Padding around cell content. It is counted into every measured column width and row
        /// height, so changing it through the property alone leaves the stored sizes stale;
        /// SetCellPadding adjusts the sizes and measures again.
        /// </summary>
        private Padding cellPadding;
        /// <summary>
        /// Padding around header text. CalcDefaultSizes derives headerHeight from it, and
        /// CalcColumnWidth adds it to the header part of each width.
        /// </summary>
        private Padding headerPadding;

        /// <summary>
        /// Setting the container refreshes nothing; UpdateColumns and then UpdateRecords have to be
        /// called before the new model is measured and shown.
        /// </summary>
        public virtual ScreenContainer ScreenContainer 
        {
            get
            {
                return this.screenContainer;
            }
            set
            {
                this.screenContainer = value;
            }
        }

        public Padding CellPadding
        {
            get
            {
                return this.cellPadding;
            }
            set
            {
                this.cellPadding = value;
            }
        }

        public Padding HeaderPadding
        {
            get
            {
                return this.headerPadding;
            }
            set
            {
                this.headerPadding = value;
            }
        }

        /// <summary>
        /// Copy of the columns in display order. After dragging or SetColumnPositions this differs
        /// from ScreenContainer.Columns.
        /// </summary>
        public ScreenColumn[] OrderedColumns
        {
            get
            {
                return this.orderedColumns.ToArray();
            }
        }

        /// <summary>
        /// Copy of the top-level records in the current sort order; sub-records are not included.
        /// </summary>
        public ScreenRecord[] OrderedRecords
        {
            get
            {
                return this.orderedRecords.ToArray();
            }
        }

        /// <summary>
        /// Setting the current record also clears lastKeyRecord, so the next arrow or page key
        /// starts from the new record. Selection and painting are left unchanged.
        /// </summary>
        public ScreenRecord CurrentRecord
        {
            get
            {
                return this.currentRecord;
            }
            set
            {
                this.currentRecord = value;
                this.lastKeyRecord = null;
            }
        }

        /// <summary>
        /// Focus value used while painting. Enter and Leave set it for one synchronous repaint;
        /// null means panel_Paint asks the panel itself.
        /// </summary>
        private bool? containsFocus = null;
        /// <summary>
        /// Top-level records in display order, rebuilt from the model by OrderRecords. Sub-records
        /// live only in their parent's SubRecords list, and FlattenOrderedScreenRecords splices
        /// them in.
        /// </summary>
        private List<ScreenRecord> orderedRecords = null;
        /// <summary>
        /// Columns in display order. Dragging and SetColumnPositions change it, and UpdateColumns
        /// resets it to model order.
        /// </summary>
        private List<ScreenColumn> orderedColumns = null;
        /// <summary>
        /// Current width and manual-width flag for each column, keyed by the column object.
        /// </summary>
        private Dictionary<ScreenColumn, ColumnInfo> columnInfos = new Dictionary<ScreenColumn, ColumnInfo>();
        /// <summary>
        /// Height, selection, expansion and visibility for every top-level record and every
        /// sub-record, keyed by the record object. Every record that is painted, hit or navigated
        /// to needs an entry here, because the indexer throws KeyNotFoundException otherwise.
        /// </summary>
        private Dictionary<ScreenRecord, RecordInfo> recordInfos = new Dictionary<ScreenRecord, RecordInfo>();
        /// <summary>
        /// Header under the pointer, drawn with the hot header style when visual styles are
        /// available.
        /// </summary>
        private ScreenColumn columnHovered = null;
        /// <summary>
        /// Header pressed with no modifier. A mouse up on the same header turns the press into a
        /// sort click, and starting a drag clears this field so the release does not sort.
        /// </summary>
        private ScreenColumn columnClicked = null;
        /// <summary>
        /// Column whose right edge is being dragged. While it is set, mouse moves resize this
        /// column instead of hit testing.
        /// </summary>
        private ScreenColumn columnSizing = null;
        /// <summary>
        /// Column being moved by drag. It is painted dimmed, and ReOrderFromDraggingColumn
        /// reinserts it on every mouse move.
        /// </summary>
        private ScreenColumn columnDragging = null;
        /// <summary>
        /// Column the records are sorted by; null keeps model order.
        /// </summary>
        private ScreenColumn columnOrdered = null;
        /// <summary>
        /// Header or cell whose tooltip is currently set, so SetToolTip only runs again when the
        /// pointer reaches another one. At most one of the two fields is non-null at a time.
        /// </summary>
        private ScreenColumn tooltipColumn = null;
        private ScreenCell tooltipCell = null;
        /// <summary>
        /// Anchor of the selection: the record last clicked or moved to without Shift, and one end
        /// of a Shift range.
        /// </summary>
        private ScreenRecord currentRecord = null;
        /// <summary>
        /// Moving end of a keyboard or Shift selection. Null means key navigation starts from
        /// currentRecord.
        /// </summary>
        private ScreenRecord lastKeyRecord = null;
        /// <summary>
        /// Variants of the control font for the cell effects. Each CalcDefaultSizes call disposes
        /// and recreates them.
        /// </summary>
        private Font fontItalic = null;
        private Font fontStrikethrough = null;
        private Font fontBold = null;
        /// <summary>
        /// Sort direction for columnOrdered. Records are sorted ascending first and reversed
        /// afterwards when this is set.
        /// </summary>
        private bool descending = false;
        /// <summary>
        /// Measured size of a single space in the control font. Its height is the one-line height
        /// for the header, the expanding area, the wheel step and the single-line row count. Its
        /// width times ScreenColumn.Width gives a column's base width.
        /// </summary>
        private SizeF blankCharSize = SizeF.Empty;
        /// <summary>
        /// Width of the light grey frame; the panel and scroll bars are laid out inside it.
        /// </summary>
        private int borderSize = 1;
        /// <summary>
        /// Height of the header band at the top of the panel. The band stays fixed while rows
        /// scroll, so hit testing, painting and scrolling subtract it from the panel height.
        /// </summary>
        private int headerHeight = 0;
        /// <summary>
        /// Width of the sort arrow. Each PaintColumnHeader call refreshes it and then reserves that
        /// much space beside the title.
        /// </summary>
        private int arrowWidth = 0;
        /// <summary>
        /// Width of the strip left of the cells that holds expand glyphs and tree lines.
        /// CalcRowHeights sets it only when the container has sub-records; otherwise it keeps its
        /// previous value, which starts at zero.
        /// </summary>
        private int expandingAreaWidth = 0;
        /// <summary>
        /// Pointer x in content coordinates and the column width when resizing began; the new width
        /// is the original width plus the pointer's travel since then.
        /// </summary>
        private int columnSizingStartX = 0;
        private int columnSizingOriginalWidth = 0;
        /// <summary>
        /// Panel point where a header was pressed. A drag starts once the pointer moves more than 3
        /// pixels from it on either axis.
        /// </summary>
        private Point? startColumnDraggingPoint = null;
        private Point? columnDraggingOffset = null;
        

        public Container()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rebuilds the column state from the model. Sorting is cleared, every column gets a new
        /// ColumnInfo so earlier manual widths are dropped, and display order returns to model
        /// order. Column widths are measured before row heights because a Memo column's width also
        /// sets the row height.
        /// </summary>
        public void UpdateColumns()
        {
            this.columnOrdered = null;

            // Runs first because the fonts, blankCharSize and headerHeight it sets are used by
            // every later measurement.
            this.CalcDefaultSizes();
            // Old entries go together with their widths and manual flags.
            this.columnInfos.Clear();
            foreach (ScreenColumn screenColumn in this.ScreenContainer.Columns)
            {
                this.columnInfos.Add(screenColumn, new ColumnInfo());
            }
            
            // Display order restarts from model order and discards any order from dragging or
            // SetColumnPositions.
            this.orderedColumns = this.ScreenContainer.Columns.ToList();

            // columnOrdered was cleared above, so this only copies the model's record order.
            this.OrderRecords();
            // false keeps any width already flagged as manual; only columns without that flag are
            // measured.
            this.CalcColumnWidths(false);
            // Row heights follow the widths just set, because each Memo column's content width
            // becomes a minimum row height.
            this.CalcRowHeights();
            this.UpdateSizeAndScrollBars();
        }

        /// <summary>
        /// Rebuilds the record state after the model's records changed. Selection, expansion and
        /// heights of earlier records are lost: each top-level record starts visible and collapsed,
        /// and each sub-record starts hidden. Image.Reload handlers are removed from the old
        /// flattened records first, because orderedRecords still refers to the old list until
        /// OrderRecords runs. orderedRecords must therefore already exist, which UpdateColumns
        /// ensures.
        /// </summary>
        public void UpdateRecords()
        {
            // Sorting is reset, so records appear in model order after this call.
            this.columnOrdered = null;
            
            // Unsubscribe any images that might have been subscribed
            foreach (ScreenRecord screenRecord in this.FlattenOrderedScreenRecords())
            {
                foreach (ScreenCell cell in screenRecord.Cells)
                {
                    if (cell.Image != null)
                    {
                        cell.Image.Reload -= new EventHandler(this.Image_Reload);
                    }
                }
            }

            // Dictionary.Add throws ArgumentException for a key already present, so a record
            // object may appear only once, either at top level or under one parent.
            this.recordInfos.Clear();
            foreach (ScreenRecord screenRecord in this.ScreenContainer.Records)
            {
                this.recordInfos.Add(screenRecord, new RecordInfo
                {
                    Expanded = false,
                    IsVisible = true,
                    IsSubRecord = false
                });
                // Only one level is registered; sub-records of sub-records get no entry and are
                // never shown.
                foreach (ScreenRecord subRecord in screenRecord.SubRecords)
                {
                    this.recordInfos.Add(subRecord, new RecordInfo
                    {
                        Expanded = false,
                        IsVisible = false,
                        IsSubRecord = true
                    });
                }
            }
            
            // Sorting first gives PrepareImages and the size calculations the new record list.
            this.OrderRecords();
            // Columns still lacking the manual flag are measured against the new cells.
            // CalcColumnWidth sets that flag once records exist, so later record updates keep
            // these widths.
            this.CalcColumnWidths(false);
            this.CalcRowHeights();
            // Subscribes to image reloads so cells repaint when their image changes.
            this.PrepareImages();
            this.UpdateSizeAndScrollBars();
        }

        /// <summary>
        /// Finds what lies under a point given in panel client coordinates. Adding the scroll
        /// values moves the point into content coordinates. Columns are then walked left to right
        /// and visible rows top to bottom, subtracting each width or height until the remainder is
        /// zero or negative. That remainder is the distance from the point to the found column's
        /// right edge, and it decides between header and size grip.
        /// </summary>
        public HitTestInfo HitTest(Point point)
        {
            HitTestInfo result = new HitTestInfo();
            result.Element = Element.None;

            // Sonderfall Column Header SizeGrip
            int posX = point.X + this.hScrollBar.Value;
            int posY = point.Y + this.vScrollBar.Value;
            int totalHeightOfVisibleRows = this.CalcTotalHeightOfVisibleRows();
            // Visible rows and all columns are totalled once to bound the cell area.
            int totalWidthOfColumns = this.columnInfos.Sum(ci => ci.Value.CurrentWidth);

            int calcX = posX - this.expandingAreaWidth;
            int calcY = posY - this.headerHeight;
            // Example: with widths 50 and 80, no expanding area and posX 49, the first step gives
            // 49 - 50 = -1, so the first column is found with calcX at -1; posX 30 leaves -20. A
            // point past the last column leaves Column null and Element None.
            result.Column = this.orderedColumns.SkipWhile(x => (calcX -= this.columnInfos[x].CurrentWidth) > 0).FirstOrDefault();
            // Hidden sub-records are skipped before the subtraction, so they take no height.
            // Beyond the last visible row Record is null.
            result.Record = this.FlattenOrderedScreenRecords().SkipWhile(x => !this.recordInfos[x].IsVisible || (calcY -= this.recordInfos[x].CurrentHeight) > 0).FirstOrDefault();

            // When no column is found, Element stays None and Record is returned as the row search
            // left it.
            if (result.Column != null)
            {
                // HitTest: Innerhalb des von Columns eingenommenen Bereichs
                if (point.Y <= this.headerHeight)
                {
                    // The header band is tested with the unscrolled point.Y because the header
                    // stays at the top. A remainder from 0 to -2 means the point is within three
                    // pixels of a column's right edge, which counts as the size grip. In the
                    // example above, -1 gives ColumnHeaderSizeGrip and -20 gives ColumnHeader.
                    if (calcX <= 0 && calcX >= -2)
                    {
                        result.Element = Element.ColumnHeaderSizeGrip;
                    }
                    else
                    {
                        result.Element = Element.ColumnHeader;
                    }
                    // A header hit never carries a record, even though the row search above ran on
                    // the scrolled position.
                    result.Record = null;
                }
                else if (posY - this.headerHeight <= totalHeightOfVisibleRows)
                {
                    // A point left of expandingAreaWidth hits the glyph strip. The column found
                    // there is the first one, because subtracting its width already makes the
                    // remainder negative.
                    if (posX < this.expandingAreaWidth)
                    {
                        result.Element = Element.ExpandingArea;
                    }
                    else if (posX <= this.expandingAreaWidth + totalWidthOfColumns)
                    {
                        result.Element = Element.Cell;
                    }
                    else
                    {
                        result.Column = null;
                    }
                }
                else
                {
                    // Below the last visible row no record is reported and the element stays None.
                    result.Record = null;
                }
            }

            // Cell-Info ergänzen, wenn nötig
            if (result.Record != null && result.Column != null && result.Element == Element.Cell)
            {
                // Cells are stored in model column order, so the display column is mapped back
                // through Columns.IndexOf.
                int idx = this.ScreenContainer.Columns.IndexOf(result.Column);
                if (result.Record.Cells.Count > idx)
                {
                    result.Cell = result.Record.Cells[idx];
                }
                else
                {
                    // empty NCs occur when EditController.RegisterForEvents is not activated
                    // and the model is not updated - empty container could be emerged.
                    result.Cell = new ScreenCell(new string[] { "" });
                }
            }

            return result;
        }

        /// <summary>
        /// Returns visible records flagged as selected, top-level and sub-records alike, in the
        /// enumeration order of recordInfos rather than display order. Hidden sub-records that
        /// still carry the flag, for example after SelectAll, are left out.
        /// </summary>
        public ScreenRecord[] SelectedRecords()
        {
            return this.recordInfos.Where(x => x.Value.IsVisible && x.Value.Selected)
                .Select(x => x.Key).ToArray();
        }

        /// <summary>
        /// Selected top-level records in display order; sub-records are never included.
        /// </summary>
        public ScreenRecord[] SelectedTopRecordsOrdered()
        {
            return this.orderedRecords.Where(x => this.recordInfos[x].Selected).ToArray();
        }

        /// <summary>
        /// Last top-level record in display order before the first selected one. It is null when
        /// the first record is selected or there are no records, and it is the last record when no
        /// top-level record is selected.
        /// </summary>
        public ScreenRecord GetRecordBeforeSelection()
        {
            return this.orderedRecords.TakeWhile(x => this.recordInfos[x].IsVisible && !this.recordInfos[x].Selected).LastOrDefault();
        }

        /// <summary>
        /// Flags every selectable record, hidden sub-records included. currentRecord ends on the
        /// last selectable record in flattened order, and lastKeyRecord is not reset.
        /// </summary>
        public void SelectAll()
        {
            foreach (ScreenRecord screenRecord in this.FlattenOrderedScreenRecords())
            {
                this.SelectRecord(screenRecord);
            }
            this.panel.Invalidate();
        }

        /// <summary>
        /// Adds to the selection without clearing other records and moves the anchor to this
        /// record. Null or non-selectable records are ignored, and nothing is repainted here.
        /// </summary>
        public void SelectRecord(ScreenRecord record)
        {
            if (record != null && record.Selectable)
            {
                this.recordInfos[record].Selected = true;
                this.currentRecord = record;
            }
        }

        public bool GetExpansion(ScreenRecord record)
        {
            if (record != null)
            {
                return this.recordInfos[record].Expanded;
            }
            return false;
        }

        /// <summary>
        /// Expands or collapses one parent, shows or hides its sub-records, and drops the selection
        /// of any sub-record it hides. Null and records without sub-records are ignored. The scroll
        /// bars are recalculated because the visible height changed, and the view is pulled up when
        /// the rows no longer reach the bottom of the row area. No repaint is requested.
        /// </summary>
        public void SetExpansion(ScreenRecord record, bool expanded)
        {
            if (record != null && record.SubRecords.Count > 0)
            {
                this.recordInfos[record].Expanded = expanded;
                foreach (ScreenRecord sr in record.SubRecords)
                {
                    RecordInfo ri = this.recordInfos[sr];
                    ri.IsVisible = expanded;
                    // Hidden sub-records lose their flag, so a collapsed parent never hides
                    // selected rows.
                    if (!expanded && ri.Selected)
                    {
                        ri.Selected = false;
                    }
                }
                this.UpdateSizeAndScrollBars();

                // Scrollen, damit es besser aussieht
                if (this.CalcTotalHeightOfVisibleRows() - this.vScrollBar.Value < this.panel.Height - this.headerHeight)
                {
                    // Example: with panel 200, header 20, rows totalling 250 and Value 100, the
                    // remaining 150 is below 180. Value then moves to Maximum minus LargeChange,
                    // the bottom end of the range, and never below zero.
                    this.vScrollBar.Value = Math.Max(this.vScrollBar.Maximum - this.vScrollBar.LargeChange, 0);
                }
            }
        }

        public void ExpandAll()
        {
            this.ExpandOrCollapseAll(true);
            this.panel.Invalidate();
        }

        public void CollapseAll()
        {
            this.ExpandOrCollapseAll(false);
            this.panel.Invalidate();
        }

        /// <summary>
        /// Widths in model column order, the same order SetColumnSizes expects.
        /// </summary>
        public int[] GetColumnSizes()
        {
            int[] result = new int[this.ScreenContainer.Columns.Count];
            for (int i = 0; i < this.ScreenContainer.Columns.Count; i++)
            {
                result[i] = this.columnInfos[this.ScreenContainer.Columns[i]].CurrentWidth;
            }
            return result;
        }

        /// <summary>
        /// Applies widths in model column order and flags them as manual so CalcColumnWidths(false)
        /// keeps them. Extra entries are ignored, and columns without an entry keep their width. No
        /// relayout or repaint follows, so callers refresh afterwards.
        /// </summary>
        public void SetColumnSizes(int[] sizes)
        {
            if (sizes != null)
            {
                // Only as many columns as both the array and the column state hold are changed.
                for (int i = 0; i < Math.Min(sizes.Length, this.columnInfos.Count); i++)
                {
                    this.columnInfos[this.ScreenContainer.Columns[i]].CurrentWidth = sizes[i];
                    this.columnInfos[this.ScreenContainer.Columns[i]].ManualWidth = true;
                }
            }
        }

        /// <summary>
        /// Runs a full UpdateColumns. That also drops the sort column, the display order and the
        /// manual flags, so every column is measured again.
        /// </summary>
        public void AutoSizeColumns()
        {
            this.UpdateColumns();
            this.panel.Invalidate();
        }

        /// <summary>
        /// Element i is the display position of model column i. Example: model order A, B, C shown
        /// as C, A, B gives 1, 2, 0.
        /// </summary>
        public int[] GetColumnPositions()
        {
            int[] result = new int[this.ScreenContainer.Columns.Count];
            for (int i = 0; i < this.ScreenContainer.Columns.Count; i++)
            {
                result[i] = this.orderedColumns.IndexOf(this.ScreenContainer.Columns[i]);
            }
            return result;
        }

        /// <summary>
        /// Inverse of GetColumnPositions: model column j goes to display slot positions[j]. Slots
        /// at or beyond the column count are ignored, and a later column wins a shared slot.
        /// Columns left without a slot are appended in model order. Example: 1, 2, 0 rebuilds C, A,
        /// B. Nothing is repainted.
        /// </summary>
        public void SetColumnPositions(int[] positions)
        {
            if (positions != null)
            {
                ScreenColumn[] ordered = new ScreenColumn[this.ScreenContainer.Columns.Count];
                int j;
                for (j = 0; j < Math.Min(positions.Length, ordered.Length); j++)
                {
                    if (ordered.Length > positions[j])
                    {
                        ordered[positions[j]] = this.ScreenContainer.Columns[j];
                    }
                }
                this.orderedColumns = new List<ScreenColumn>();
                foreach (ScreenColumn sc in ordered)
                {
                    if (sc != null)
                    {
                        this.orderedColumns.Add(sc);
                    }
                }
                foreach (ScreenColumn sc in this.ScreenContainer.Columns)
                {
                    if (!this.orderedColumns.Contains(sc))
                    {
                        this.orderedColumns.Add(sc);
                    }
                }
            }
        }

        /// <summary>
        /// Counts the single-line rows that fit below the header. The usable height excludes the
        /// frame, the header and the horizontal scroll bar when it is shown, plus the caller's
        /// offset. A single-line row is the cell padding plus the larger of one text line and the
        /// widest Memo content width, because CalcRowHeights uses that width as a row height.
        /// Example: Height 200 leaves 198, and minus a 20 pixel header leaves 178. Padding 2 and 2
        /// with a 13 pixel line gives rows of 17, so 10 fit. Enumerable.Max throws on an empty
        /// sequence, so at least one column must exist.
        /// </summary>
        public int GetContainerSizeInSingleLineRecords(int offsetToAdd)
        {
            Console.WriteLine("GetContainerSizeInSingleLineRecords, Width: {0}, Height: {1}", this.Width, this.Height);

            int rawHeight = this.Height - 2 * this.borderSize;
            // Uses the same test UpdateSizeAndScrollBars applies to show the bar: a range of at
            // least one page means the content is wider than the view.
            bool horizontalScrollBarVisible = this.hScrollBar.Maximum >= this.hScrollBar.LargeChange;
            int usableHeight = rawHeight - this.headerHeight - (horizontalScrollBarVisible ? this.hScrollBar.Height : 0);
            usableHeight += offsetToAdd;  // add configured offset for finetuning
            
            // now check the container "type" - 1-lined records
            // therefore calculate maximum image width
            int maxImageWidth = Math.Max(
                this.columnInfos.Max(x => x.Key.DataType == DataType.Memo
                    ? x.Value.CurrentWidth
                    : 0) 
                    - this.CellPadding.Left 
                    - this.CellPadding.Right, 0);
            
            int oneLineRecordHeight = (int)Math.Ceiling(this.CellPadding.Top + Math.Max(this.blankCharSize.Height, maxImageWidth) + this.CellPadding.Bottom);
            int numberOfLines = usableHeight / oneLineRecordHeight;
            return numberOfLines;
        }

        /// <summary>
        /// Applies a click or key selection to a record. The modifier must match exactly. Control
        /// toggles the record and moves the anchor. Shift replaces the selection with the range
        /// from the anchor to the record. None selects only the record. Other combinations change
        /// no selection but still repaint, as does a null or non-selectable record. Every path
        /// except Shift clears lastKeyRecord, so the next key starts from the anchor.
        /// </summary>
        public void PerformSelection(ScreenRecord sr, Keys modifierKeys)
        {
            if (sr != null)
            {
                RecordInfo ri = this.recordInfos[sr];
                if (sr.Selectable)
                {
                    switch (modifierKeys)
                    {
                        case Keys.Control:
                            ri.Selected = !ri.Selected;
                            this.currentRecord = sr;
                            this.ScrollToRecord(this.currentRecord);
                            break;
                        case Keys.Shift:
                            // Clearing every record info makes Shift replace the earlier selection
                            // rather than extend it.
                            this.recordInfos.Values.ToList().ForEach(a => a.Selected = false);
                            if (this.currentRecord != null)
                            {
                                // The range is the flattened list cut before whichever of anchor
                                // and target comes first, then reversed and cut before whichever
                                // comes last. Example: A B C D E with anchor B and target D leaves
                                // B C D E, reversed E D C B, then D C B. Hidden sub-records inside
                                // the range are flagged too, but SelectedRecords filters them out.
                                // When anchor and target are the same record, only that record is
                                // selected.
                                foreach (ScreenRecord s in this.FlattenOrderedScreenRecords().SkipWhile(x => x != this.currentRecord && x != sr).Reverse().SkipWhile(x => x != this.currentRecord && x != sr))
                                {
                                    if (s.Selectable)
                                    {
                                        this.recordInfos[s].Selected = true;
                                    }
                                }
                                // The anchor stays put, so further Shift steps extend from the
                                // same record.
                                this.lastKeyRecord = sr;
                                this.ScrollToRecord(this.lastKeyRecord);
                            }
                            else
                            {
                                this.SelectRecord(sr);
                                this.currentRecord = sr;
                                this.ScrollToRecord(this.currentRecord);
                            }
                            break;
                        case Keys.None:
                            this.recordInfos.Values.ToList().ForEach(a => a.Selected = false);
                            this.SelectRecord(sr);
                            this.currentRecord = sr;
                            this.ScrollToRecord(this.currentRecord);
                            break;
                    }
                    if (modifierKeys != Keys.Shift)
                    {
                        this.lastKeyRecord = null;
                    }
                }
            }
            this.panel.Invalidate();
        }
        
        /// <summary>
        ///  Scroll automatically to make sure the record is under control
        /// </summary>
        public void ScrollToRecord(ScreenRecord record)
        {
            if (record != null)
            {
                // The rectangle is in row-area coordinates: 0 is the unscrolled top of the first
                // row, below the header. Hidden records give null and cause no scrolling.
                Rectangle? rectOfCurrentRecord = this.GetPositionOfScreenRecord(record);
                if (rectOfCurrentRecord.HasValue)
                {
                    int recordTop = rectOfCurrentRecord.Value.Top - this.vScrollBar.Value;
                    int recordBottom = rectOfCurrentRecord.Value.Bottom - this.vScrollBar.Value;
                    // A record starting above the scroll position scrolls up by the overshoot. A
                    // record ending below the visible row height, panel height minus header,
                    // scrolls down by its overshoot. Example: a row from 400 to 420 with Value
                    // 200, panel 200 and header 20 ends at 220, past 180, so Value grows by 40 to
                    // 240.
                    if (recordTop < 0)
                    {
                        this.vScrollBar.Value += recordTop;
                    }
                    if (recordBottom > this.panel.Height - this.headerHeight)
                    {
                        this.vScrollBar.Value += recordBottom - (this.panel.Height - this.headerHeight);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the same padding for header and cells and recalculates. Existing widths are first
        /// shifted by the change in horizontal padding, which must be computed before the new
        /// padding is stored. That way widths flagged as manual, which CalcColumnWidths(false)
        /// skips, still grow or shrink with the padding. Example: changing 2 and 2 to 4 and 4 adds
        /// 4 to every width.
        /// </summary>
        public void SetCellPadding(Padding padding)
        {
            int widthAdjust = padding.Left + padding.Right - (this.CellPadding.Left + this.CellPadding.Right);
            int heightAdjust = padding.Top + padding.Bottom - (this.CellPadding.Top + this.CellPadding.Bottom);
            foreach (ColumnInfo ci in this.columnInfos.Values)
            {
                ci.CurrentWidth += widthAdjust;
            }
            foreach (RecordInfo ri in this.recordInfos.Values)
            {
                ri.CurrentHeight += heightAdjust;
            }
            this.HeaderPadding = padding;
            this.CellPadding = padding;

            // Neu berechnen
            CalcDefaultSizes();
            CalcColumnWidths(false);
            CalcRowHeights();
            UpdateSizeAndScrollBars();
            this.panel.Invalidate();
        }

        /// <summary>
        /// Paints the table in three passes. The first fills the white cell area and the
        /// alternative column colors. The second draws the visible rows, starting with the first
        /// one that reaches the view. The third draws the column separators and headers. Headers
        /// come last so they sit on top of row content scrolled into the header band. Every
        /// position is a content coordinate minus the scroll values.
        /// </summary>
        private void panel_Paint(object sender, PaintEventArgs e)
        {
            if (this.ScreenContainer == null)
            {
                return;
            }
            e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
            // Visual style support decides between themed glyphs and header parts and plainly
            // drawn fallbacks; PaintColumnHeader receives the same choice.
            bool visualStyleRendering = VisualStyleRenderer.IsSupported;
            VisualStyleRenderer closed = null;
            VisualStyleRenderer opened = null;
            Size glyphSize = Size.Empty;

            // Single-line formats that end clipped text with an ellipsis, one for each column
            // alignment.
            StringFormat leftFormat = new StringFormat(StringFormatFlags.NoWrap)
            {
                Trimming = StringTrimming.EllipsisCharacter,
                Alignment = StringAlignment.Near
            };
            StringFormat centerFormat = new StringFormat(StringFormatFlags.NoWrap)
            {
                Trimming = StringTrimming.EllipsisCharacter,
                Alignment = StringAlignment.Center
            };
            StringFormat rightFormat = new StringFormat(StringFormatFlags.NoWrap)
            {
                Trimming = StringTrimming.EllipsisCharacter,
                Alignment = StringAlignment.Far
            };
            StringFormat glyphFormat = new StringFormat()
            { 
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center 
            };

            if (visualStyleRendering)
            {
                closed = new VisualStyleRenderer(VisualStyleElement.TreeView.Glyph.Closed);
                opened = new VisualStyleRenderer(VisualStyleElement.TreeView.Glyph.Opened);
                glyphSize = opened.GetPartSize(e.Graphics, ThemeSizeType.True);
            }

            // During Enter and Leave the forced value wins; otherwise the panel's live focus
            // decides the selection colors.
            bool containsFocus = this.containsFocus ?? this.panel.ContainsFocus;

            // Hinweis: In dieser Methode Offsetwerte negieren
            int drawX = this.hScrollBar.Value * -1;
            int drawY = this.vScrollBar.Value * -1;

            int totalHeightOfVisibleRows = this.CalcTotalHeightOfVisibleRows();
            int totalWidthOfColumns = this.columnInfos.Sum(ci => ci.Value.CurrentWidth);
            // Only the area covered by columns and visible rows is filled white, offset past the
            // expanding area and the header.
            e.Graphics.FillRectangle(new SolidBrush(Color.White),
                new Rectangle(drawX + this.expandingAreaWidth, drawY + this.headerHeight, totalWidthOfColumns, totalHeightOfVisibleRows));
            
            // Zuerst AlternativeColors
            for (int i = 0; i < this.orderedColumns.Count; i++)
            {
                ScreenColumn sc = this.orderedColumns[i];
                ColumnInfo ci = this.columnInfos[sc];
                // The first displayed column starts after the expanding area. Its band skips that
                // area, while drawX advances past both.
                int indent = i == 0 ? this.expandingAreaWidth : 0;
                // Columns without an alternative color keep the white fill.
                if (sc.AlternativeColor != null)
                {
                    e.Graphics.FillRectangle(new SolidBrush(sc.AlternativeColor.Value), 
                        new RectangleF(drawX + indent, drawY + this.headerHeight, ci.CurrentWidth, totalHeightOfVisibleRows));
                }
                drawX += ci.CurrentWidth + indent;
            }

            // Dann den Rest:
            drawY = this.headerHeight + this.vScrollBar.Value * -1;
            foreach (ScreenRecord sr in this.FlattenOrderedScreenRecords())
            {
                RecordInfo ri = this.recordInfos[sr];
                // Hidden sub-records take no space, so drawY is not advanced for them.
                if (!ri.IsVisible)
                {
                    continue;
                }
                // Rows lying wholly above the view only advance drawY. A row ending exactly at the
                // top edge is still drawn.
                if (drawY < -ri.CurrentHeight)
                {
                    drawY += ri.CurrentHeight;
                    continue;
                }
                // Normal row colors; selection and focus can replace them for a row.
                Color foreColor = SystemColors.ControlText;
                Color backColor = SystemColors.Window;
                // Height left for content inside the padding, used for both images and text.
                int cellHeight = ri.CurrentHeight - this.CellPadding.Top - this.CellPadding.Bottom;

                drawX = this.hScrollBar.Value * -1;
                if (ri.Selected)
                {
                    foreColor = SystemColors.HighlightText;
                    backColor = SystemColors.Highlight;
                    // A selected row in an unfocused control gets the inactive colors.
                    if (!containsFocus)
                    {
                        foreColor = SystemColors.ControlText;
                        backColor = SystemColors.InactiveCaption;
                    }
                    e.Graphics.FillRectangle(new SolidBrush(backColor),
                        new Rectangle(drawX + this.expandingAreaWidth, drawY, totalWidthOfColumns, ri.CurrentHeight));
                }
                // The expanding area only has a width when the container has sub-records.
                if (this.expandingAreaWidth > 0)
                {
                    // Point one pixel up and left of the centre of the expanding area and the row,
                    // where the tree lines meet.
                    int lineX = drawX + this.expandingAreaWidth / 2 - 1;
                    int halfRowHeight = ri.CurrentHeight / 2;
                    int lineY = drawY + halfRowHeight - 1;

                    // Ausklappzeichen:
                    if (!ri.IsSubRecord && sr.SubRecords.Count > 0)
                    {
                        Point point = new Point(drawX + (this.expandingAreaWidth - glyphSize.Width) / 2, drawY + (ri.CurrentHeight - glyphSize.Height) / 2);
						if(ri.Expanded)
                        {
                            // The dotted line runs from the parent's centre down to the centre of
                            // its last sub-record. Example: a parent row 20 high with two 20 pixel
                            // sub-rows gives 10 + 40 - 10 = 40, so the line runs from drawY + 9 to
                            // drawY + 49, the middle of the second sub-row.
                            int lastSubRecordOffset = halfRowHeight + sr.SubRecords.Sum(s => this.recordInfos[s].CurrentHeight);
                            lastSubRecordOffset = lastSubRecordOffset - this.recordInfos[sr.SubRecords.Last()].CurrentHeight / 2;
                            e.Graphics.DrawLine(new Pen(new SolidBrush(Color.Black), 1.0f) { DashStyle = DashStyle.Dot }, lineX, lineY, lineX, lineY + lastSubRecordOffset);

                            if (opened != null)
                            {
                                opened.DrawBackground(e.Graphics, new Rectangle(point, glyphSize));
                            }
                            else
                            {
                                e.Graphics.DrawString("-", this.Font, new SolidBrush(Color.Black), new Rectangle(drawX, drawY, this.expandingAreaWidth, ri.CurrentHeight), glyphFormat);
                            }       
            }
            else
            {
                            if(closed!=null)
                            {
                                closed.DrawBackground(e.Graphics, new Rectangle(point, glyphSize));
                            }
                            else
                            {
                                e.Graphics.DrawString("+", this.Font, new SolidBrush(Color.Black), new Rectangle(drawX, drawY, this.expandingAreaWidth, ri.CurrentHeight), glyphFormat);
						}
                    }
                    }
                    // Each visible sub-record gets a horizontal dotted line from the tree line to
                    // the cell area.
                    if (ri.IsSubRecord)
                    {
                        e.Graphics.DrawLine(new Pen(new SolidBrush(Color.Black), 1.0f) { DashStyle = DashStyle.Dot }, lineX, lineY, drawX + this.expandingAreaWidth, lineY);
                    }
                }
                // Cells start after the expanding area, which is zero wide without sub-records.
                drawX += this.expandingAreaWidth;

                for (int i = 0; i < this.orderedColumns.Count; i++)
                {
                    ScreenColumn sc = this.orderedColumns[i];
                    ColumnInfo ci = this.columnInfos[sc];
                    // Cells are indexed by model column position, while columns are walked in
                    // display order.
                    int columnIndex = this.ScreenContainer.Columns.IndexOf(sc);
                    if (sr.Cells.Count <= columnIndex)
                    {
                        // empty NCs occur when EditController.RegisterForEvents is not activated
                        // and the model is not updated - empty container could be emerged.
                        drawX += ci.CurrentWidth;
                        continue;
                    }

                    ScreenCell cell = sr.Cells[columnIndex];
                    int cellWidth = ci.CurrentWidth - this.CellPadding.Left - this.CellPadding.Right;

                    if (sc.DataType == DataType.Memo)
                    {
                        // Memo content narrower than 6 pixels is not drawn.
                        if (cellWidth < 6)
                        {
                            drawX += ci.CurrentWidth;
                            continue;
                        }
                        if (cell.Image != null && cell.Image.OriginalImage != null)
                        {
                            // An icon is requested for the smaller side of the content area and
                            // drawn at the size it comes back with, without stretching.
                            if (cell.Image.IsIcon)
                            {
                                Icon icon = cell.Image.OriginalImage.Icon.GetIconBySize(Math.Min(cellWidth, cellHeight));
                                if (icon != null)
                                {
                                    e.Graphics.DrawIconUnstretched(icon, new Rectangle(drawX + this.CellPadding.Left, drawY + this.CellPadding.Top, icon.Width, icon.Height));
                                }
                            }
                            else
                            {
                                // Other images are requested at 256 by 256 and shrunk, never
                                // enlarged, to fit the content area with their aspect ratio kept.
                                // Example: a 40 by 30 content area gives ratios 0.156 and 0.117,
                                // so a 256 by 256 image is drawn 30 by 30.
                                Image image = cell.Image.GetImage(256, 256);
                                if (image != null)
                                {
                                    float widthRatio = Math.Min((float)cellWidth / image.Width, 1);
                                    float heightRatio = Math.Min((float)cellHeight / image.Height, 1);
                                    float ratio = Math.Min(widthRatio, heightRatio);
                                    int width = (int)(image.Width * ratio);
                                    int height = (int)(image.Height * ratio);
                                    // Images that would shrink below one pixel on either side are
                                    // not drawn.
                                    if (width > 0 && height > 0)
                                    {
                                        e.Graphics.DrawImage(image, new Rectangle(drawX + this.CellPadding.Left, drawY + this.CellPadding.Top, width, height), new Rectangle(0, 0, image.Width, image.Height), GraphicsUnit.Pixel);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Left alignment is used when the alignment matches none of the cases.
                        StringFormat cellFormat = leftFormat;
                        Font cellFont = this.Font;
                        switch (sc.Alignment)
                        {
                            case ScreenColumnAlignment.Left:
                                cellFormat = leftFormat;
                                break;
                            case ScreenColumnAlignment.Right:
                                cellFormat = rightFormat;
                                break;
                            case ScreenColumnAlignment.Center:
                                cellFormat = centerFormat;
                                break;
                        }
                        // Each effect selects one of the fonts prepared by CalcDefaultSizes.
                        switch (cell.Effect)
                        {
                            case ScreenCellEffect.None:
                                cellFont = this.Font;
                                break;
                            case ScreenCellEffect.Italic:
                                cellFont = this.fontItalic;
                                break;
                            case ScreenCellEffect.StrikeThru:
                                cellFont = this.fontStrikethrough;
                                break;
                            case ScreenCellEffect.Bold:
                                cellFont = this.fontBold;
                                break;
                        }

                        // Non-selectable records draw grey text, even when selected.
                        if (!sr.Selectable)
                        {
                            foreColor = Color.Gray;
                        }

                        // Surrounding whitespace is trimmed before drawing; columns no wider than
                        // their padding get no text.
                        if (cellWidth > 0)
                        {
                            e.Graphics.DrawString(cell.Text.Trim(), cellFont, new SolidBrush(foreColor), 
                                new RectangleF(drawX + this.CellPadding.Left, drawY + this.CellPadding.Top, 
                                    cellWidth, cellHeight), cellFormat);
                        }
                    }
                    drawX += ci.CurrentWidth;
                }

                // A grey line on the last pixel row of each record separates it from the next.
                drawX = this.hScrollBar.Value * -1;
                e.Graphics.DrawLine(new Pen(new SolidBrush(Color.LightGray), 1.0f),
                    new Point(drawX + this.expandingAreaWidth, drawY + ri.CurrentHeight - 1),
                    new Point(drawX + this.expandingAreaWidth + totalWidthOfColumns, drawY + ri.CurrentHeight - 1));

                drawY += ri.CurrentHeight;

                // Once a row ends below the clip rectangle, the remaining rows are skipped.
                if (drawY > e.ClipRectangle.Bottom)
                {
                    break;
                }
            }

            // Separatoren
            drawX = this.hScrollBar.Value * -1;
            drawY = this.vScrollBar.Value * -1;
            for (int i = 0; i < this.orderedColumns.Count; i++)
            {
                ScreenColumn sc = this.orderedColumns[i];
                ColumnInfo ci = this.columnInfos[sc];
                int indent = i == 0 ? this.expandingAreaWidth : 0;

                // Each separator lies one pixel left of its column's start, on the last pixel of
                // the column before. The first separator marks the edge of the expanding area.
                e.Graphics.DrawLine(new Pen(new SolidBrush(Color.LightGray), 1.0f),
                    new Point(drawX + indent - 1, drawY + this.headerHeight),
                    new Point(drawX + indent - 1, drawY + this.headerHeight + totalHeightOfVisibleRows));

                // Headers are painted at y 0, unaffected by vertical scrolling, and the first
                // header also spans the expanding area.
                this.PaintColumnHeader(e.Graphics, sc, new Rectangle(drawX, 0, ci.CurrentWidth + indent, this.headerHeight), visualStyleRendering);

                // The dragged column is covered with half-transparent grey over its header and
                // rows.
                if (sc == this.columnDragging)
                {
                    e.Graphics.FillRectangle(new SolidBrush(Color.FromArgb(128, Color.Gray)),
                        new Rectangle(drawX, drawY, ci.CurrentWidth + indent, this.headerHeight + totalHeightOfVisibleRows));
                }
                drawX += ci.CurrentWidth + indent;
            }
        }

        /// <summary>
        /// Acts on a completed click. In the expanding area it toggles the record under the
        /// pointer, recalculates the scroll range and scrolls so the last sub-record is visible;
        /// unlike SetExpansion, toggling keeps the selection of sub-records it hides. A cell click
        /// selects using the current modifier keys. Plain header clicks sort in panel_MouseUp.
        /// Here, Shift on a header copies the width of the previous displayed column, and Control
        /// measures the column again from its content.
        /// </summary>
        private void panel_MouseClick(object sender, MouseEventArgs e)
        {
            HitTestInfo info = this.HitTest(e.Location);
            switch (info.Element)
            {
                case Element.ExpandingArea:
                    this.ToggleRecord(info.Record);
                    this.UpdateSizeAndScrollBars();

                    // Records without sub-records give null here, which ScrollToRecord ignores.
                    this.ScrollToRecord(info.Record.SubRecords.LastOrDefault());
                    this.panel.Invalidate();
                    break;
                case Element.Cell:
                    this.PerformSelection(info.Record, ModifierKeys);
                    break;
                case Element.ColumnHeader:
                    if (ModifierKeys == Keys.Shift)
                    {
                        // The first displayed column has no previous column and stays unchanged.
                        ScreenColumn prev = this.orderedColumns.TakeWhile(x => x != info.Column).LastOrDefault();
                        if (prev != null)
                        {
                            this.columnInfos[info.Column].CurrentWidth = this.columnInfos[prev].CurrentWidth;
                            this.columnInfos[info.Column].ManualWidth = true;
            this.CalcRowHeights();
            this.UpdateSizeAndScrollBars();
            this.panel.Invalidate();
                        }
                    }
                    else if (ModifierKeys == Keys.Control)
                    {
                        // autoSize true measures even a manual width again; row heights follow
                        // because a Memo width sets them.
                        this.CalcColumnWidth(info.Column, true);
                        this.CalcRowHeights();
			this.UpdateSizeAndScrollBars();
                        this.panel.Invalidate();
                    }
                    break;
            }
        }

        /// <summary>
        /// While a size grip is held, the width follows the pointer and hit testing is skipped.
        /// Otherwise, unless a column is being dragged, the hovered header, the cursor over a size
        /// grip and the tooltip are updated. A pressed header then becomes a drag once the pointer
        /// has moved far enough. During a drag or resize near the panel's left or right edge, the
        /// view scrolls horizontally, and a dragged column is reinserted. The event is finally
        /// raised on the control itself.
        /// </summary>
        private void panel_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.columnSizing != null)
            {
                // Example: resizing began at content x 200 with width 80, so the pointer at
                // content x 230 gives 110. Widths never drop below 5.
                int offset = e.X + this.hScrollBar.Value - this.columnSizingStartX;
                this.columnInfos[this.columnSizing].CurrentWidth = Math.Max(this.columnSizingOriginalWidth + offset, 5);
                this.columnInfos[this.columnSizing].ManualWidth = true;
                // Icons vertikal anpassen
                if (this.columnSizing.DataType == DataType.Memo)
                {
                    // Memo columns are also capped at their padding plus 256, and row heights
                    // follow because Memo width sets them.
                    this.columnInfos[this.columnSizing].CurrentWidth = Math.Min(this.columnInfos[this.columnSizing].CurrentWidth, this.CellPadding.Left + 256 + this.CellPadding.Right);
                    this.CalcRowHeights();
                }
                this.UpdateSizeAndScrollBars();
                this.panel.Invalidate();
            }
            else
            {
                HitTestInfo info = this.HitTest(e.Location);
                // Hover, cursor and tooltip stay as they are while a column is dragged.
                if (this.columnDragging == null)
                {
                    switch (info.Element)
                    {
                        case Element.ColumnHeader:
                            if (this.columnHovered != info.Column)
                            {
                                this.columnHovered = info.Column;
                                this.panel.Invalidate();
                            }
                            break;
                        default:
                            if (this.columnHovered != null)
                            {
                                this.columnHovered = null;
                                this.panel.Invalidate();
                            }
                            break;
                    }
                    switch (info.Element)
                    {
                        case Element.ColumnHeaderSizeGrip:
                            this.Cursor = Cursors.VSplit;
                            break;
                        default:
                            // The default cursor comes back only if the split cursor was set, so a
                            // cursor set elsewhere is left alone.
                            if (this.Cursor == Cursors.VSplit)
                            {
                                this.Cursor = Cursors.Default;
                            }
                            break;
                    }
                    switch (info.Element)
                    {
                        case Element.ColumnHeader:
                            if (info.Column != this.tooltipColumn)
                            {
                                this.tooltipCell = null;
                                this.tooltipColumn = info.Column;
                                this.toolTip.SetToolTip(this.panel, this.tooltipColumn.TextWide);
                            }
                            break;
                        case Element.Cell:
                            if (info.Cell != this.tooltipCell)
                            {
                                this.tooltipColumn = null;
                                this.tooltipCell = info.Cell;
                                // Memo cells show the column's title, text cells show their full
                                // trimmed text, and cells with an empty first line clear the
                                // tooltip.
                                if (info.Column.DataType == DataType.Memo)
                                {
                                    this.toolTip.SetToolTip(this.panel, info.Column.TextWide.Trim());
                                }
                                else if (!string.IsNullOrEmpty(info.Cell.FirstLine))
                                {
                                    this.toolTip.SetToolTip(this.panel, this.tooltipCell.Text.Trim());
                                }
                                else
                                {
                                    this.toolTip.RemoveAll();
                                }
                            }
                            break;
                        default:
                            if (this.tooltipCell != null || this.tooltipColumn != null)
                            {
                                this.toolTip.RemoveAll();
                                this.tooltipCell = null;
                                this.tooltipColumn = null;
                            }
                            break;
                    }
                }
            }

            // Ein tiefschwarzer Umweg, um ein in Wahrheit gar nicht vorhandenes Drag&Drop zu starten
            if (this.startColumnDraggingPoint != null)
            {
                // distance becomes the start point minus the current point, both taken as absolute
                // coordinates. A move of more than 3 pixels on either axis starts the drag.
                Point distance = e.Location;
                distance = new Point(Math.Abs(distance.X) * -1, Math.Abs(distance.Y) * -1);
                distance.Offset(new Point(Math.Abs(this.startColumnDraggingPoint.Value.X), Math.Abs(this.startColumnDraggingPoint.Value.Y)));

                if (Math.Abs(distance.X) > 3 || Math.Abs(distance.Y) > 3)
                {
                    if (this.columnDragging == null)
                    {
                        Size cursorSize = SystemInformation.CursorSize;
                        // The cursor shows the pressed header painted into a bitmap of at most 96
                        // by 96 pixels, with the hotspot at its centre.
                        using (Bitmap bitmap = new Bitmap(Math.Min(this.columnInfos[this.columnClicked].CurrentWidth, 96), Math.Min(this.headerHeight, 96)))
                        {
                            using (Graphics g = Graphics.FromImage(bitmap))
                            {
                                PaintColumnHeader(g, this.columnClicked, new Rectangle(new Point(0, 0), bitmap.Size), VisualStyleRenderer.IsSupported);
                                this.Cursor = CustomCursor.CreateCursor(bitmap, bitmap.Size.Width / 2, bitmap.Size.Height / 2);
                            }
                        }
                        this.columnDragging = this.columnClicked;
                        // Clearing the pressed column ends the pressed look and stops
                        // panel_MouseUp from treating the release as a sort click.
                        this.columnClicked = null;
                    }
                }
            }

            // Drag&Drop-Autoscroll
            if (this.columnDragging != null || this.columnSizing != null)
            {
                // Within 30 pixels of the left edge, the view scrolls left by a third of the
                // remaining distance, never below zero. Example: e.X 6 scrolls 8 pixels.
                if (e.X <= 30)
                {
                    this.hScrollBar.Value -= Math.Min((30 - e.X) / 3, this.hScrollBar.Value);
                }

                // The same applies within 30 pixels of the right edge. Example: a panel 300 wide
                // with e.X 294 gives -24 / 3 = -8, negated to 8.
                if (e.X - this.panel.Width >= -30)
                {
                    int scrollStep = (-30 - (e.X - this.panel.Width)) / 3;
                    // The step is limited so the value does not pass Maximum minus LargeChange,
                    // and the result is kept non-negative.
                    scrollStep = Math.Min(scrollStep * -1, this.hScrollBar.Maximum - this.hScrollBar.Value - this.hScrollBar.LargeChange);
                    this.hScrollBar.Value = Math.Max(this.hScrollBar.Value + scrollStep, 0);
                }

                // Drag&Drop-Event
                if (this.columnDragging != null)
                {
                    this.ReOrderFromDraggingColumn(e.Location);
                }
            }

            // Zu guter letzt:
            this.OnMouseMove(e);
        }

        /// <summary>
        /// Only the hover state is cleared; tooltip state stays until the next move or Leave.
        /// </summary>
        private void panel_MouseLeave(object sender, EventArgs e)
        {
            // Column Hover wegschmeißen
            if (this.columnHovered != null)
            {
                this.columnHovered = null;
                this.panel.Invalidate();
            }
        }

        /// <summary>
        /// A plain press on a header arms both sorting and dragging; mouse move and mouse up decide
        /// which one happens. Presses with modifiers are left to panel_MouseClick. A press on a
        /// size grip starts a resize and records the start position in content coordinates and the
        /// current width.
        /// </summary>
        private void panel_MouseDown(object sender, MouseEventArgs e)
        {
            HitTestInfo info = this.HitTest(e.Location);
            switch (info.Element)
            {
                case Element.ColumnHeader:
                    if (ModifierKeys == Keys.None)
                    {
                        if (this.columnClicked != info.Column)
                        {
                            this.columnClicked = info.Column;
                            this.panel.Invalidate();
                        }
                        this.startColumnDraggingPoint = e.Location;

                        int calcX = e.X + this.hScrollBar.Value;
                        ScreenColumn sc = this.orderedColumns.SkipWhile(x =>
                        {
                            if (this.columnInfos[x].CurrentWidth > calcX)
                            {
                                return false;
                            }
                            else
                            {
                                calcX -= this.columnInfos[x].CurrentWidth;
                                return true;
                            }
                        }).FirstOrDefault();
                        
                        this.columnDraggingOffset = new Point(calcX, e.Y);
                        Console.WriteLine(this.columnDraggingOffset);
                    }
                    break;
                case Element.ColumnHeaderSizeGrip:
                    this.columnSizing = info.Column;
                    this.columnSizingStartX = e.X + this.hScrollBar.Value;
                    this.columnSizingOriginalWidth = this.columnInfos[info.Column].CurrentWidth;
                    break;
            }
        }

        /// <summary>
        /// Ends any press, drag or resize. A release over the same header that was pressed, with no
        /// drag started, steps the sort through ascending, descending and off. Sorting leaves sizes
        /// alone because only the order changes. All pressed, sizing and dragging state is cleared
        /// wherever the release happens.
        /// </summary>
        private void panel_MouseUp(object sender, MouseEventArgs e)
        {
            HitTestInfo info = this.HitTest(e.Location);
            switch (info.Element)
            {
                case Element.ColumnHeader:
                    if (info.Column == this.columnClicked)
                    {
                        // A newly clicked column starts ascending; clicking the same column again
                        // switches to descending, and a third click returns to unsorted.
                        if (this.columnOrdered != this.columnClicked)
                        {
                            this.columnOrdered = this.columnClicked;
                            this.descending = false;
                        }
                        else if (this.columnOrdered == this.columnClicked)
                        {
                            if (!this.descending)
                            {
                                this.descending = true;
                            }
                            else
                            {
                                this.columnOrdered = null;
                            }
                        }
                        this.OrderRecords();
                        this.panel.Invalidate();
                    }
                    break;
            }
            if (this.columnClicked != null)
            {
                this.columnClicked = null;
                this.panel.Invalidate();
            }
            if (this.columnSizing != null)
            {
                this.columnSizing = null;
            }
            if (this.columnDragging != null)
            {
                this.columnDragging = null;
                this.Cursor = Cursors.Default;
            }
            if (this.startColumnDraggingPoint != null)
            {
                this.startColumnDraggingPoint = null;
            }
        }

        /// <summary>
        /// Forces one synchronous repaint with focus taken as false, so selected rows switch to the
        /// inactive colors at once. Afterwards painting asks the panel again. The tooltip is
        /// cleared as well.
        /// </summary>
        private void panel_Leave(object sender, EventArgs e)
        {
            this.containsFocus = false;
            this.panel.Invalidate();
            this.panel.Update();
            this.containsFocus = null;

            if (this.tooltipCell != null || this.tooltipColumn != null)
            {
                this.toolTip.RemoveAll();
                this.tooltipCell = null;
                this.tooltipColumn = null;
            }
        }

        /// <summary>
        /// Same as panel_Leave, but with focus taken as true.
        /// </summary>
        private void panel_Enter(object sender, EventArgs e)
        {
            this.containsFocus = true;
            this.panel.Invalidate();
            this.panel.Update();
            this.containsFocus = null;
        }

        /// <summary>
        /// UpdateSizeAndScrollBars sets the panel's own size, so it is queued with BeginInvoke
        /// instead of running inside this event. A further size change queues another pass, until
        /// the size settles. Without a handle BeginInvoke cannot run, so nothing happens.
        /// </summary>
        private void panel_Resize(object sender, EventArgs e)
        {
            if (this.IsHandleCreated)
            {
                BeginInvoke(new MethodInvoker(UpdateSizeAndScrollBars));
            }           
        }

        /// <summary>
        /// The double-click event carries no position, so the cursor position is converted to panel
        /// coordinates. On a size grip, the column is measured again from its content, ignoring a
        /// manual width.
        /// </summary>
        private void panel_DoubleClick(object sender, EventArgs e)
        {
            this.OnDoubleClick(e);

            // Column Header Size Grip
            HitTestInfo info = this.HitTest(this.panel.PointToClient(Cursor.Position));
            switch (info.Element)
            {
                case Element.ColumnHeaderSizeGrip:
                    this.CalcColumnWidth(info.Column, true);
                    this.CalcRowHeights();
                    this.UpdateSizeAndScrollBars();
                    this.panel.Invalidate();
                    break;
            }
        }

        /// <summary>
        /// Key events are forwarded to subscribers of the control; navigation keys are handled
        /// earlier in ProcessCmdKey.
        /// </summary>
        private void panel_KeyDown(object sender, KeyEventArgs e)
        {
            this.OnKeyDown(e);
        }

        private void panel_KeyPress(object sender, KeyPressEventArgs e)
        {
            this.OnKeyPress(e);
        }

        /// <summary>
        /// Layout follows the control's own size as well as the panel's.
        /// </summary>
        private void Container_Resize(object sender, EventArgs e)
        {
            this.UpdateSizeAndScrollBars();
        }

        /// <summary>
        /// Shrinking the rectangle by the border width keeps the pen inside the control.
        /// </summary>
        private void Container_Paint(object sender, PaintEventArgs e)
        {
            Rectangle rect = new Rectangle(0, 0, this.Width - this.borderSize, this.Height - this.borderSize);
            e.Graphics.DrawRectangle(new Pen(new SolidBrush(Color.LightGray), this.borderSize), rect);
        }

        /// <summary>
        /// Layout depends on the current size, so it is redone when the control becomes visible.
        /// </summary>
        private void Container_VisibleChanged(object sender, EventArgs e)
        {
            if (this.Visible)
            {
                this.UpdateSizeAndScrollBars();
            }
        }
        
        /// <summary>
        /// Handles navigation before normal key processing. Up and Down step through visible
        /// selectable records in flattened order. PageUp and PageDown jump by a screenful, Home and
        /// End go to the first or last top-level record, and Right and Left expand or collapse.
        /// Only Shift is passed on as a modifier, extending the selection from the anchor. The
        /// moving end is lastKeyRecord, taken from currentRecord when unset. Up, Down, Right and
        /// Left consume the key; the other keys fall through to the base class when nothing moved.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if ((keyData & Keys.KeyCode) == Keys.Up)
            {
                if (this.currentRecord == null)
                {
                    // With no current record, the first top-level record is selected, or nothing
                    // if it is not selectable.
                    this.PerformSelection(this.orderedRecords.FirstOrDefault(), Keys.None);
                }
                else
                {
                    if (this.lastKeyRecord == null)
                    {
                        this.lastKeyRecord = this.currentRecord;
                    }
                    // Example: with visible selectable records A B C and lastKeyRecord B, this
                    // gives A. With A as lastKeyRecord nothing comes before it and the key does
                    // nothing. If lastKeyRecord is not in the filtered list, every record passes
                    // and the last one is taken.
                    ScreenRecord prev = this.FlattenOrderedScreenRecords().Where(x => this.recordInfos[x].IsVisible && x.Selectable)
                        .TakeWhile(x => x != this.lastKeyRecord).LastOrDefault();
                    if (prev != null)
                    {
                        // keyData & Keys.Shift is either Shift or None, so no other modifier
                        // reaches PerformSelection.
                        this.PerformSelection(prev, keyData & Keys.Shift);
                    }
                }
                return true;
            }
            else if ((keyData & Keys.KeyCode) == Keys.Down)
            {
                if (this.currentRecord == null)
                {
                    this.PerformSelection(this.orderedRecords.FirstOrDefault(), Keys.None);
                }
                else
                {
                    if (this.lastKeyRecord == null)
                    {
                        this.lastKeyRecord = this.currentRecord;
                    }
                    // Takes the record after lastKeyRecord. At the end, or when lastKeyRecord is
                    // not in the filtered list, nothing follows and nothing happens.
                    ScreenRecord next = this.FlattenOrderedScreenRecords().Where(x => this.recordInfos[x].IsVisible && x.Selectable)
                        .SkipWhile(x => x != this.lastKeyRecord).Skip(1).FirstOrDefault();
                    if (next != null)
                    {
                        this.PerformSelection(next, keyData & Keys.Shift);
                    }
                }
                return true;
            }
            else if ((keyData & Keys.KeyCode) == Keys.PageUp)
            {
                if (this.currentRecord == null)
                {
                    if (this.orderedRecords.Count > 0)
                    {
                        this.PerformSelection(this.orderedRecords.FirstOrDefault(), Keys.None);
                        return true;
                    }
                }
                else
                {
                    if (this.lastKeyRecord == null)
                    {
                        this.lastKeyRecord = this.currentRecord;
                    }
                    // Reversing lets the same forward count used by PageDown walk upwards. Unlike
                    // Up and Down, non-selectable records are counted and can become the target,
                    // and PerformSelection then leaves the selection unchanged.
                    List<ScreenRecord> allRecords = this.FlattenOrderedScreenRecords().Where(x => this.recordInfos[x].IsVisible).Reverse().ToList();
                    int currentPos = allRecords.IndexOf(this.lastKeyRecord);
                    // count is the number of rows from the moving end that fit, with heightSum starting
                    // at headerHeight and kept below the panel height minus headerHeight. Example:
                    // panel 200, header 20, rows 20 high: the sums 40 to 160 stay below 180, so
                    // the selection moves 7 rows. Near the end, the last row in walking direction
                    // is taken.
                    int heightSum = this.headerHeight;
                    int count = allRecords.Skip(currentPos)
                        .TakeWhile(x => (heightSum += this.recordInfos[x].CurrentHeight) < this.panel.Height - this.headerHeight).Count();
                    ScreenRecord next = null;
                    if (allRecords.Count - currentPos > count)
                    {
                        next = allRecords[currentPos + count];
                    }
                    else
                    {
                        next = allRecords.LastOrDefault();
                    }
                    // When the target is lastKeyRecord itself, the key falls through to the base
                    // class.
                    if (next != null && next != this.lastKeyRecord)
                    {
                        this.PerformSelection(next, keyData & Keys.Shift);
                        return true;
                    }
                }
            }
            else if ((keyData & Keys.KeyCode) == Keys.PageDown)
            {
                if (this.currentRecord == null)
                {
                    if (this.orderedRecords.Count > 0)
                    {
                        this.PerformSelection(this.orderedRecords.FirstOrDefault(), Keys.None);
                        return true;
                    }
                }
                else
                {
                    if (this.lastKeyRecord == null)
                    {
                        this.lastKeyRecord = this.currentRecord;
                    }
                    // Counts rows in forward order by the same rule as PageUp.
                    List<ScreenRecord> allRecords = this.FlattenOrderedScreenRecords().Where(x => this.recordInfos[x].IsVisible).ToList();
                    int currentPos = allRecords.IndexOf(this.lastKeyRecord);
                    int heightSum = this.headerHeight;
                    int count = allRecords.Skip(currentPos)
                        .TakeWhile(x => (heightSum += this.recordInfos[x].CurrentHeight) < this.panel.Height - this.headerHeight).Count();
                    ScreenRecord next = null;
                    if (allRecords.Count - currentPos > count)
                    {
                        next = allRecords[currentPos + count];
                    }
                    else
                    {
                        next = allRecords.LastOrDefault();
                    }
                    if (next != null && next != this.lastKeyRecord)
                    {
                        this.PerformSelection(next, keyData & Keys.Shift);
                        return true;
                    }
                }
            }
            else if ((keyData & Keys.KeyCode) == Keys.Home)
            {
                if (this.currentRecord == null)
                {
                    if (this.orderedRecords.Count > 0)
                    {
                        this.PerformSelection(this.orderedRecords.FirstOrDefault(), Keys.None);
                        return true;
                    }
                }
                else
                {
                    if (this.lastKeyRecord == null)
                    {
                        this.lastKeyRecord = this.currentRecord;
                    }
                    // Home and End use top-level records only, so End never targets the
                    // sub-records of an expanded last parent.
                    ScreenRecord first = this.orderedRecords.FirstOrDefault();
                    if (first != null && first != this.lastKeyRecord)
                    {
                        this.PerformSelection(first, keyData & Keys.Shift);
                        return true;
                    }
                }
            }
            else if ((keyData & Keys.KeyCode) == Keys.End)
            {
                if (this.currentRecord == null)
                {
                    if (this.orderedRecords.Count > 0)
                    {
                        this.PerformSelection(this.orderedRecords.LastOrDefault(), Keys.None);
                        return true;
                    }
                }
                else
                {
                    if (this.lastKeyRecord == null)
                    {
                        this.lastKeyRecord = this.currentRecord;
                    }
                    ScreenRecord last = this.orderedRecords.LastOrDefault();
                    if (last != null && last != this.lastKeyRecord)
                    {
                        this.PerformSelection(last, keyData & Keys.Shift);
                        return true;
                    }
                }
            }
            
            // Right and Left only match with no modifier. Right expands the current record,
            // scrolls its last sub-record into view and selects its first. Left on a sub-record
            // collapses and selects its parent; on a top-level record it collapses that record.
            // Both keys are consumed even when nothing changes.
            if (this.currentRecord != null)
            {
                if (keyData == Keys.Right)
                {
                    if (this.currentRecord.SubRecords.Count > 0)
                    {
                        this.SetExpansion(this.currentRecord, true);
                        this.ScrollToRecord(this.currentRecord.SubRecords.Last());
                        this.PerformSelection(this.currentRecord.SubRecords.First(), Keys.None);
                        this.panel.Invalidate();
                    }
                    return true;
                }
                else if (keyData == Keys.Left)
                {
                    RecordInfo ri = this.recordInfos[this.currentRecord];
                    if (ri.IsSubRecord)
                    {
                        // The parent is found by reference among the top-level records.
                        ScreenRecord parent = this.ScreenContainer.Records.FirstOrDefault(x => x.SubRecords.Any(y => y == this.currentRecord));
                        this.SetExpansion(parent, false);
                        // Selecting the parent clears the other selections and moves the anchor
                        // there.
                        this.PerformSelection(parent, Keys.None);
                    }
                    else
                    {
                        this.SetExpansion(this.currentRecord, false);
                        this.ScrollToRecord(this.currentRecord);
                    }
                        this.panel.Invalidate();
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Scrolls by one single-line row height per wheel event, computed as in
        /// GetContainerSizeInSingleLineRecords; only the sign of Delta counts. Scrolling up stops
        /// at zero, and scrolling down stops at Maximum minus LargeChange plus one, the largest
        /// value a scroll bar reaches by user input. Example: padding 2 and 2 with a 13 pixel line
        /// and no Memo column scrolls 17 pixels.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);

            int maxImageWidth = Math.Max(this.columnInfos.Max(x => x.Key.DataType == DataType.Memo ? x.Value.CurrentWidth : 0) - this.CellPadding.Left - this.CellPadding.Right, 0);
            int delta = (int)Math.Ceiling(this.CellPadding.Top + Math.Max(this.blankCharSize.Height, maxImageWidth) + this.CellPadding.Bottom);
            if (e.Delta > 0)
            {
                this.vScrollBar.Value -= Math.Min(delta, this.vScrollBar.Value);
            }
            else
            {
                this.vScrollBar.Value += Math.Min(delta, (this.vScrollBar.Maximum - this.vScrollBar.Value - this.vScrollBar.LargeChange) + 1);
            }
            this.panel.Invalidate();
        }

        /// <summary>
        /// Painting reads the scroll values directly, so a repaint is all a scroll needs.
        /// </summary>
        private void hScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            this.panel.Invalidate();
        }

        private void vScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            this.panel.Invalidate();
        }

        /// <summary>
        /// A reload repaints only while the control sits on a form whose handle exists.
        /// </summary>
        private void Image_Reload(object sender, EventArgs e)
        {
            if (this.ParentForm != null && this.ParentForm.IsHandleCreated)
            {
                this.panel.Invalidate();
            }
        }

        /// <summary>
        /// Draws one header into the given rectangle; panel_Paint uses it, and so does the drag
        /// cursor bitmap. The background shows the pressed, hot or normal state from columnClicked
        /// and columnHovered. Without visual styles, only the pressed state is filled and an
        /// outline is drawn. The wide title is used when it fits beside the sort arrow, otherwise
        /// the short one. Sets arrowWidth as a side effect.
        /// </summary>
        private void PaintColumnHeader(Graphics g, ScreenColumn sc, Rectangle rectangle, bool visualStyleRendering)
        {
            VisualStyleRenderer normal = null;
            VisualStyleRenderer pressed = null;
            VisualStyleRenderer hot = null;
            VisualStyleRenderer sortedDown = null;
            VisualStyleRenderer sortedUp = null;
            if (visualStyleRendering)
            {
                normal = new VisualStyleRenderer(VisualStyleElement.Header.Item.Normal);
                pressed = new VisualStyleRenderer(VisualStyleElement.Header.Item.Pressed);
                hot = new VisualStyleRenderer(VisualStyleElement.Header.Item.Hot);
                sortedDown = new VisualStyleRenderer(VisualStyleElement.Header.SortArrow.SortedDown);
                sortedUp = new VisualStyleRenderer(VisualStyleElement.Header.SortArrow.SortedUp);
                // The arrow width comes from the theme part or, without visual styles, from the
                // measured width of the arrow character.
                this.arrowWidth = sortedDown.GetPartSize(g, ThemeSizeType.True).Width;
            }
            else
            {
                this.arrowWidth = (int)(Math.Ceiling(g.MeasureString("▼", this.Font).Width));
            }
            StringFormat leftFormat = new StringFormat(StringFormatFlags.NoWrap)
            {
                Trimming = StringTrimming.EllipsisCharacter,
                Alignment = StringAlignment.Near
            };
            StringFormat centerFormat = new StringFormat(StringFormatFlags.NoWrap)
            {
                Trimming = StringTrimming.EllipsisCharacter,
                Alignment = StringAlignment.Center
            };
            StringFormat rightFormat = new StringFormat(StringFormatFlags.NoWrap)
            {
                Trimming = StringTrimming.EllipsisCharacter,
                Alignment = StringAlignment.Far
            };
            
            SizeF headerSize = g.MeasureString(sc.TextWide, this.Font);
            string text = sc.TextWide;

            int x = rectangle.X;
            int y = rectangle.Y;
            int height = rectangle.Height;
            int width = rectangle.Width;
            int textWidth = width - this.HeaderPadding.Left - this.HeaderPadding.Right;
            int textHeight = height - this.HeaderPadding.Top - this.HeaderPadding.Bottom;
            // A sorted column reserves room for the arrow before deciding which title fits.
            if (sc == this.columnOrdered)
            {
                textWidth -= this.arrowWidth;
            }
            if (textWidth < headerSize.Width)
            {
                text = sc.TextSmall;
            }

            if (this.columnClicked == sc) // Pressed
            {
                if (pressed != null)
                {
                    pressed.DrawBackground(g, new Rectangle(x, y, width, height));
                }
                else
                {
                    g.FillRectangle(new SolidBrush(Color.LightGray), x, y, width - 1, height - 1);
                }
            }
            else if (this.columnHovered == sc) // Hot
            {
                if (hot != null)
                {
                    hot.DrawBackground(g, new Rectangle(x, y, width, height));
                }
            }
            else // Normal
            {
                if (normal != null)
                {
                    normal.DrawBackground(g, new Rectangle(x, y, width, height));
                }
            }

            // No text is drawn when padding and arrow leave no width, or when the alignment
            // matches no case.
            if (textWidth > 0)
            {
                switch (sc.Alignment)
                {
                    case ScreenColumnAlignment.Left:
                        g.DrawString(text, this.Font, new SolidBrush(Color.Black), new RectangleF(x + this.HeaderPadding.Left, y + this.HeaderPadding.Top, textWidth, textHeight), leftFormat);
                        break;
                    case ScreenColumnAlignment.Center:
                        g.DrawString(text, this.Font, new SolidBrush(Color.Black), new RectangleF(x + this.HeaderPadding.Left, y + this.HeaderPadding.Top, textWidth, textHeight), centerFormat);
                        break;
                    case ScreenColumnAlignment.Right:
                        g.DrawString(text, this.Font, new SolidBrush(Color.Black), new RectangleF(x + this.HeaderPadding.Left, y + this.HeaderPadding.Top, textWidth, textHeight), rightFormat);
                        break;
                }
            }
            // The arrow sits at the right edge, inside the header padding.
            if (this.columnOrdered == sc)
            {
                if (this.descending)
                {
                    if (sortedDown != null)
                    {
                        sortedDown.DrawBackground(g, new Rectangle(x + width - this.HeaderPadding.Right - this.arrowWidth, y + this.HeaderPadding.Top, this.arrowWidth, textHeight));
                    }
                    else
                    {
                        g.DrawString("▲", this.Font, new SolidBrush(Color.Black), new Rectangle(x + width - this.HeaderPadding.Right - this.arrowWidth, y + this.HeaderPadding.Top, this.arrowWidth, textHeight));
                    }
                }
                else
                {
                    if (sortedUp != null)
                    {
                        sortedUp.DrawBackground(g, new Rectangle(x + width - this.HeaderPadding.Right - this.arrowWidth, y + this.HeaderPadding.Top, this.arrowWidth, textHeight));
                    }
                    else
                    {
                        g.DrawString("▼", this.Font, new SolidBrush(Color.Black), new Rectangle(x + width - this.HeaderPadding.Right - this.arrowWidth, y + this.HeaderPadding.Top, this.arrowWidth, textHeight));
                    }
                }
            }

            // Without visual styles, an outline keeps neighbouring headers apart.
            if (!visualStyleRendering)
            {
                g.DrawRectangle(new Pen(new SolidBrush(Color.LightGray), 1.0f), x, y, width - 1, height - 1);
            }
        }
        
        /// <summary>
        /// Replaces the effect fonts, disposing the previous ones, and measures a space in the
        /// control font to set headerHeight. Example: header padding 3 and 3 with a 13.6 pixel
        /// space height gives 3 + 14 + 3 = 20.
        /// </summary>
        private void CalcDefaultSizes()
        {
            this.fontItalic?.Dispose();
            this.fontStrikethrough?.Dispose();
            this.fontBold?.Dispose();
            this.fontItalic = new Font(this.Font, FontStyle.Italic);
            this.fontStrikethrough = new Font(this.Font, FontStyle.Strikeout);
            this.fontBold = new Font(this.Font, FontStyle.Bold);
            using (Graphics g = this.CreateGraphics())
            {
                this.blankCharSize = g.MeasureString(" ", this.Font);
                this.headerHeight = this.HeaderPadding.Top + (int)Math.Ceiling(this.blankCharSize.Height) + this.HeaderPadding.Bottom;
            }
        }

        /// <summary>
        /// One Graphics is shared for all columns; autoSize true also measures columns flagged as
        /// manual.
        /// </summary>
        private void CalcColumnWidths(bool autoSize)
        {
            using (Graphics g = this.CreateGraphics())
            {
                foreach (KeyValuePair<ScreenColumn, ColumnInfo> kvp in this.columnInfos)
                {
                    CalcColumnWidth(g, kvp.Key, autoSize);
                }
            }
        }

        private void CalcColumnWidth(ScreenColumn column, bool autoSize)
        {
            using (Graphics g = this.CreateGraphics())
            {
                CalcColumnWidth(g, column, autoSize);
            }
        }

        /// <summary>
        /// Measures one column unless its width is manual and autoSize is false. Memo columns get
        /// their padding plus 16 and are flagged manual at once. Text columns take the largest of
        /// three widths: ScreenColumn.Width times the space width or the short title, whichever is
        /// larger, plus header padding; a sample string; and the widest cell text plus cell
        /// padding, hidden sub-records included. The manual flag is set only when records exist, so
        /// widths measured without records are measured again by the next UpdateRecords. Example:
        /// Width 10 and space width 4 give 40; a 55 pixel title with padding 2 and 2 gives 59; a 90
        /// pixel cell with the same padding gives 94.
        /// </summary>
        private void CalcColumnWidth(Graphics graphics, ScreenColumn column, bool autoSize)
        {
            ColumnInfo ci = this.columnInfos[column];
            if (autoSize || !ci.ManualWidth)
            {
                if (column.DataType == DataType.Memo)
                {
                    ci.CurrentWidth = this.CellPadding.Left + 16 + this.CellPadding.Right;
                    ci.ManualWidth = true;
                }
                else
                {
                    float width = column.Width * this.blankCharSize.Width;
                    SizeF headerSize = graphics.MeasureString(column.TextSmall, this.Font);
                    width = this.HeaderPadding.Left + Math.Max(headerSize.Width, width) + this.HeaderPadding.Right;
                    width = Math.Max(width, this.MeasureColumnDefaultWidth(column.Width));

                    for (int i = 0; i < this.recordInfos.Count; i++)
                    {
                        ScreenRecord sr = this.recordInfos.ElementAt(i).Key;
                        int columnIndex = this.ScreenContainer.Columns.IndexOf(column);
                        if (sr.Cells.Count > columnIndex)
                        {
                            ScreenCell cell = sr.Cells[this.ScreenContainer.Columns.IndexOf(column)];
                            SizeF textSize = graphics.MeasureString(cell.Text, this.Font);
                            width = Math.Max(this.CellPadding.Left + textSize.Width + this.CellPadding.Right, width);
                        }
                    }
                    ci.CurrentWidth = (int)Math.Ceiling(width);
                    if (this.recordInfos.Count > 0)
                    {
                        ci.ManualWidth = true;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the expanding area width and every record's height. The expanding area is the cell
        /// padding plus one line height. Each row takes the cell padding plus the largest of two
        /// kinds of value: each Memo column's content width, used as image height, and each text
        /// cell's measured height, so multi-line text gives taller rows. Hidden sub-records are
        /// measured too. Example: a Memo width of 36 with padding 2 and 2 gives 32, which beats a
        /// 13 pixel text line, so the row is 36 high.
        /// </summary>
        private void CalcRowHeights()
        {
            using (Graphics g = this.CreateGraphics())
            {
                if (this.ScreenContainer.HasSubRecords)
                {
                    this.expandingAreaWidth = this.CellPadding.Left + (int)Math.Ceiling(this.blankCharSize.Height) + this.CellPadding.Right;
                }

                for (int i = 0; i < this.recordInfos.Count; i++)
                {
                    ScreenRecord sr = this.recordInfos.ElementAt(i).Key;
                    RecordInfo ri = this.recordInfos.ElementAt(i).Value;
                    float maxContentHeight = 0;
                    for (int j = 0; j < this.columnInfos.Count; j++)
                    {
                        ScreenColumn sc = this.columnInfos.ElementAt(j).Key;
                        ColumnInfo ci = this.columnInfos.ElementAt(j).Value;
                        if (sc.DataType == DataType.Memo)
                        {
                            maxContentHeight = Math.Max(ci.CurrentWidth - this.CellPadding.Left - this.CellPadding.Right, maxContentHeight);
                        }
                        else
                        {
                            int columnIndex = this.ScreenContainer.Columns.IndexOf(sc);
                            if (sr.Cells.Count > columnIndex)
                            {
                                ScreenCell cell = sr.Cells[columnIndex];
                                SizeF textSize = g.MeasureString(cell.Text, this.Font);
                                maxContentHeight = Math.Max(textSize.Height, maxContentHeight);
                            }
                        }
                    }
                    ri.CurrentHeight = this.CellPadding.Top + (int)Math.Ceiling(maxContentHeight) + this.CellPadding.Bottom;
                }
            }
        }

        /// <summary>
        /// Hidden sub-records contribute nothing.
        /// </summary>
        private int CalcTotalHeightOfVisibleRows()
        {
            return this.recordInfos.Sum(x => x.Value.IsVisible ? x.Value.CurrentHeight : 0);
        }

        /// <summary>
        /// Gives the place of a visible record in row-area coordinates. y is the sum of the visible
        /// heights before it in flattened order, with 0 at the top of the first row below the
        /// header and no scrolling applied. x starts after the expanding area. Hidden records give
        /// null.
        /// </summary>
        private Rectangle? GetPositionOfScreenRecord(ScreenRecord record)
        {
            RecordInfo ri = this.recordInfos[record];
            if (ri.IsVisible)
            {
                int y = this.FlattenOrderedScreenRecords().Where(r => this.recordInfos[r].IsVisible).TakeWhile(r => r != record).Sum(r => this.recordInfos[r].CurrentHeight);
                int width = this.columnInfos.Sum(ci => ci.Value.CurrentWidth);
                return new Rectangle(expandingAreaWidth, y, width, ri.CurrentHeight);
            }
            return null;
        }
        
        /// <summary>
        /// Moves the dragged column to the slot under the pointer. Each column claims the range
        /// from half the previous column's width before its start to half its own width after it,
        /// and the first column reaches very far left. Example: widths 100, 60 and 80 give ranges
        /// up to 50, 50 to 130 and 130 to 200, with ties going to the earlier column, so x 120
        /// picks the second column. Past the last range nothing is found, and the column goes to
        /// the end. Nothing changes when the found column is the dragged one, or when nothing is
        /// found and it is already last.
        /// </summary>
        private void ReOrderFromDraggingColumn(Point location)
        {
            int posX = location.X + this.hScrollBar.Value;
            int calcX = this.expandingAreaWidth;
            ScreenColumn newHoverColumn = this.orderedColumns.SkipWhile(x =>
            {
                ColumnInfo ci = this.columnInfos[x];
                int index = this.orderedColumns.IndexOf(x);
                int leftDiff = 99999999;
                int rightDiff = ci.CurrentWidth / 2;
                if (index > 0)
                {
                    ColumnInfo prevInfo = this.columnInfos[this.orderedColumns[index - 1]];
                    leftDiff = prevInfo.CurrentWidth / 2;
                }
                // Returning false stops the walk at the first column whose range holds the
                // pointer; otherwise the running start moves past this column.
                if (calcX + rightDiff >= posX && calcX - leftDiff <= posX)
                {
                    return false;
                }
                else
                {
                    calcX += ci.CurrentWidth;
                    return true;
                }
            }).FirstOrDefault();

            if (this.columnDragging != newHoverColumn && (newHoverColumn != null || this.orderedColumns.LastOrDefault() != this.columnDragging))
            {
                this.orderedColumns.Remove(this.columnDragging);
                if (newHoverColumn != null)
                {
                    // Insert uses the index after removal, so the dragged column lands directly
                    // before the found one. Example: dragging the first of widths 100, 60 and 80
                    // to x 140 picks the third, giving second, dragged, third.
                    this.orderedColumns.Insert(this.orderedColumns.IndexOf(newHoverColumn), this.columnDragging);
                }
                else
                {
                    this.orderedColumns.Add(this.columnDragging);
                }
                this.panel.Invalidate();
            }
        }

        /// <summary>
        /// Flips one record's expansion and shows or hides its sub-records; selection, scroll bars
        /// and painting are left to the caller.
        /// </summary>
        private void ToggleRecord(ScreenRecord record)
        {
            RecordInfo ri = this.recordInfos[record];
            ri.Expanded = !ri.Expanded;

            foreach (ScreenRecord sr in record.SubRecords)
            {
                RecordInfo subRecordInfo = this.recordInfos[sr];
                subRecordInfo.IsVisible = ri.Expanded;
            }
        }

        /// <summary>
        /// SetExpansion runs once per top-level record and recalculates the scroll bars each time;
        /// it skips parents without sub-records.
        /// </summary>
        private void ExpandOrCollapseAll(bool expand)
        {
            foreach (ScreenRecord r in this.orderedRecords)
            {
                this.SetExpansion(r, expand);
            }
            this.panel.Invalidate();
        }

        /// <summary>
        /// Rebuilds orderedRecords from model order and sorts it by the first line of each record's
        /// cell in columnOrdered. Records lacking that cell compare equal to every other record.
        /// List.Sort is not stable, so records with equal keys can swap places. Descending order is
        /// the ascending result reversed. Data types without a case here keep model order, reversed
        /// when descending.
        /// </summary>
        private void OrderRecords()
        {
            this.orderedRecords = this.ScreenContainer.Records.ToList();
            if (this.columnOrdered != null)
            {
                int columnIndex = this.ScreenContainer.Columns.IndexOf(this.columnOrdered);
                switch (this.columnOrdered.DataType)
                {
                    case DataType.Text:
                        this.orderedRecords.Sort(delegate(ScreenRecord x, ScreenRecord y)
                        {
                            if (x.Cells.Count > columnIndex && y.Cells.Count > columnIndex)
                            {
                                string xString = x.Cells[columnIndex].FirstLine;
                                string yString = y.Cells[columnIndex].FirstLine;
                                // Culture-sensitive string comparison in the current culture.
                                return xString.CompareTo(yString);
                            }
                            else return 0;
                        });
                        break;
                    case DataType.Number:
                        this.orderedRecords.Sort(delegate(ScreenRecord x, ScreenRecord y)
                        {
                            if (x.Cells.Count > columnIndex && y.Cells.Count > columnIndex)
                            {
                                decimal xNumber;
                                // Apostrophes are removed before parsing in the current culture.
                                // Text that fails to parse counts as zero, because TryParse then
                                // outputs zero.
                                decimal.TryParse(x.Cells[columnIndex].FirstLine.Replace("\'", ""), out xNumber);
                                decimal yNumber;
                                decimal.TryParse(y.Cells[columnIndex].FirstLine.Replace("\'", ""), out yNumber);
                                if (xNumber > yNumber)
                                {
                                    return 1;
                                }
                                else if (xNumber < yNumber)
                                {
                                    return -1;
                                }
                            }
                            return 0;
                        });
                        break;
                    case DataType.Date:
                        this.orderedRecords.Sort(delegate(ScreenRecord x, ScreenRecord y)
                        {
                            if (x.Cells.Count > columnIndex && y.Cells.Count > columnIndex)
                            {
                                DateTime xDate = new DateTime();
                                DateTime yDate = new DateTime();
                                try
                                {
                                    // A failed parse leaves DateTime's default value, so
                                    // unreadable dates sort first in ascending order.
                                    xDate = DateTime.ParseExact(x.Cells[columnIndex].FirstLine, "dd.MM.yy", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                                }
                                catch
                                {
                                    //ignore, fehlerhaftes Datum
                                }

                                try
                                {
                                    yDate = DateTime.ParseExact(y.Cells[columnIndex].FirstLine, "dd.MM.yy", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                                }
                                catch
                                {
                                    //ignore, fehlerhaftes Datum
                                }

                                if (xDate > yDate)
                                {
                                    return 1;
                                }
                                else if (xDate < yDate)
                                {
                                    return -1;
                                }
                            }
                            return 0;
                        });
                        break;
                }
                if (this.descending)
                {
                    this.orderedRecords.Reverse();
                }
            }
        }

        /// <summary>
        /// Subscribes to Reload on every image in a Memo column, across all flattened records
        /// including hidden sub-records. UpdateRecords removes these handlers from the old records
        /// before rebuilding.
        /// </summary>
        private void PrepareImages()
        {
            foreach (ScreenColumn sc in this.orderedColumns.Where(x => x.DataType == DataType.Memo))
            {
                foreach (ScreenRecord sr in this.FlattenOrderedScreenRecords())
                {
                    int columnIndex = this.ScreenContainer.Columns.IndexOf(sc);
                    if (sr.Cells.Count > columnIndex)
                    {
                        ScreenCell cell = sr.Cells[columnIndex];
                        if (cell.Image != null)
                        {
                            cell.Image.Reload += new EventHandler(this.Image_Reload);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lays out the panel and scroll bars inside the frame and sets their ranges. The vertical
        /// bar is computed first, using the horizontal bar's visibility from the previous pass. A
        /// change in the horizontal bar's visibility then changes the panel height, and
        /// panel_Resize queues another pass. A scroll value past the new range is pulled back,
        /// never below zero, and the panel is repainted.
        /// </summary>
        private void UpdateSizeAndScrollBars()
        {
            int rawHeight = this.Height - 2 * this.borderSize;
            int rawWidth = this.Width - 2 * this.borderSize;
            int height = Math.Max(rawHeight, 0);
            int width = Math.Max(rawWidth, 0);

            this.panel.Left = this.borderSize;
            this.panel.Top = this.borderSize;
            this.vScrollBar.Top = this.borderSize;
            this.hScrollBar.Left = this.borderSize;

            // Vertical small steps are one header height, a text line plus header padding.
            this.vScrollBar.SmallChange = this.headerHeight;
            // With non-negative sizes, this is the header plus visible rows plus the horizontal
            // bar height, minus one. The bar appears when that content is taller than the control.
            // Example: header 20, rows 300 and bar 17 give Maximum 336 against a page of 198,
            // which leaves values up to 139.
            this.vScrollBar.Maximum = Math.Max(this.headerHeight + this.CalcTotalHeightOfVisibleRows() - rawHeight - 1 + (this.hScrollBar.Visible ? this.hScrollBar.Height : 0) + height, 0);
            this.vScrollBar.LargeChange = height;
            // Below one page the bar is hidden and the panel takes the full width.
            if (this.vScrollBar.Maximum < height)
            {
                this.vScrollBar.Visible = false;
                this.panel.Width = rawWidth;
            }
            else
            {
                this.vScrollBar.Visible = true;
                this.vScrollBar.Left = this.borderSize + (rawWidth - this.vScrollBar.Width);
                this.panel.Width = rawWidth - this.vScrollBar.Width;
            }
            // ValueRange korrigieren
            if (this.vScrollBar.Value + height > this.vScrollBar.Maximum)
            {
                // Example: Maximum 336, page 198 and Value 200 give 336 - 398 = -62, so Value
                // becomes 138.
                int diff = Math.Min(this.vScrollBar.Maximum - (height + this.vScrollBar.Value), 0);
                this.vScrollBar.Value = Math.Max(this.vScrollBar.Value + diff, 0);
                this.panel.Invalidate();
            }

            this.hScrollBar.LargeChange = width;
            this.hScrollBar.SmallChange = 30;
            // The same rule horizontally, using all column widths plus the expanding area.
            this.hScrollBar.Maximum = Math.Max(this.columnInfos.Sum(x => x.Value.CurrentWidth) + this.expandingAreaWidth - rawWidth - 1 + (this.vScrollBar.Visible ? this.vScrollBar.Width : 0) + width, 0);
            if (this.hScrollBar.Maximum < width)
            {
                this.hScrollBar.Visible = false;
                this.panel.Height = rawHeight;
                this.vScrollBar.Height = rawHeight;
            }
            else
            {
                this.hScrollBar.Visible = true;
                this.hScrollBar.Width = rawWidth;
                this.hScrollBar.Top = this.borderSize + (rawHeight - this.hScrollBar.Height); 
                this.panel.Height = rawHeight - this.hScrollBar.Height;
                this.vScrollBar.Height = rawHeight - this.hScrollBar.Height;
            }
            // ValueRange korrigieren
            if (this.hScrollBar.Value + width > this.hScrollBar.Maximum)
            {
                int diff = Math.Min(this.hScrollBar.Maximum - (width + this.hScrollBar.Value), 0);
                this.hScrollBar.Value = Math.Max(this.hScrollBar.Value + diff, 0);
                this.panel.Invalidate();
            }
        }

        /// <summary>
        /// Each top-level record is followed by all its sub-records in their own order, hidden ones
        /// included; sub-records are never sorted.
        /// </summary>
        private List<ScreenRecord> FlattenOrderedScreenRecords()
        {
            List<ScreenRecord> result = new List<ScreenRecord>();
            foreach (ScreenRecord sr in this.orderedRecords)
            {
                result.Add(sr);
                result.AddRange(sr.SubRecords);
            }
            return result;
        }

        /// <summary>
        /// Returns the width of a sample string of charCount letters: W for up to 4, A for up to
        /// 10, and lower-case a beyond that.
        /// </summary>
        private int MeasureColumnDefaultWidth(int charCount)
        {
            if (charCount <= 4)
            {
                return TextRenderer.MeasureText(new string('W', charCount), this.Font).Width;
            }
            else if (charCount <= 10)
            {
                return TextRenderer.MeasureText(new string('A', charCount), this.Font).Width;
            }
            else
            {
                return TextRenderer.MeasureText(new string('a', charCount), this.Font).Width;
            }
        }
    }

}
