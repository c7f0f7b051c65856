/*
 * Checks the Windows Forms Container control against a small ScreenContainer: two columns and two
 * records, where the first record has one sub-record. The first test finds the header height and
 * the first column's left edge by scanning HitTest results. It then probes the header, the size
 * grip, a cell and successive rows, and checks that the sub-record takes no row. The second test
 * shows that stored column positions with an entry for a column that no longer exists still give
 * the remaining columns in order.
 */
using System.Drawing;
using System.Linq;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.WindowsFormsView.WindowsFormsContainer;
using Xunit;

namespace ELVAZO.NetworkClient.Tests
{
    public class ContainerTests
    {
        /// <summary>
        /// The two cells hold the key and the name, one line each, to match the NR and NAME columns
        /// of the tests.
        /// </summary>
        private static ScreenRecord Record(string key, string name)
        {
            var record = new ScreenRecord { Key = key };
            record.Cells.Add(new ScreenCell(new[] { key }));
            record.Cells.Add(new ScreenCell(new[] { name }));
            return record;
        }

        [Fact]
        public void HitTestFindsHeaderSizeGripCellAndSkipsCollapsedSubRecords()
        {
            var screenContainer = new ScreenContainer();
            screenContainer.Columns.Add(new ScreenColumn { Name = "NR", Width = 6, TextSmall = "Nr.", TextWide = "Nr." });
            screenContainer.Columns.Add(new ScreenColumn { Name = "NAME", Width = 20, TextSmall = "Name", TextWide = "Name" });
            var first = Record("1000", "Muster AG");
            first.SubRecords.Add(Record("1000-1", "Filiale Nord"));
            var second = Record("1001", "Beispiel GmbH");
            screenContainer.Records.Add(first);
            screenContainer.Records.Add(second);
            var container = new Container { ScreenContainer = screenContainer, Width = 600, Height = 300 };
            container.UpdateColumns();
            container.UpdateRecords();

            // The first y at x=1 that is no longer column header is the first data row; at this
            // far-left point that row is expected to be the expanding area, not a cell.
            var top = Enumerable.Range(0, 100).First(y => container.HitTest(new Point(1, y)).Element != Element.ColumnHeader);
            Assert.Equal(Element.ExpandingArea, container.HitTest(new Point(1, top)).Element);
            // left is where the first column's cells begin and width is that column's pixel width,
            // so left + width is its right edge.
            var left = Enumerable.Range(0, 100).First(x => container.HitTest(new Point(x, top)).Element == Element.Cell);
            var width = container.GetColumnSizes()[0];

            // One pixel inside that edge must count as the first column's size grip; two pixels
            // past it falls in the second column's header, which belongs to no record.
            var grip = container.HitTest(new Point(left + width - 1, 1));
            Assert.Equal(Element.ColumnHeaderSizeGrip, grip.Element);
            Assert.Same(screenContainer.Columns[0], grip.Column);
            var header = container.HitTest(new Point(left + width + 2, 1));
            Assert.Equal(Element.ColumnHeader, header.Element);
            Assert.Null(header.Record);

            // The same x in the first data row lands in the NAME cell of the first record, so its
            // first line is the name.
            var cell = container.HitTest(new Point(left + width + 2, top));
            Assert.Equal(Element.Cell, cell.Element);
            Assert.Same(first, cell.Record);
            Assert.Equal("Muster AG", cell.Cell.Lines[0]);

            // Walking down until the hit record changes must reach the second record, not the
            // sub-record 1000-1, because that sub-record is not shown as a row.
            var next = Enumerable.Range(top, 100).Select(y => container.HitTest(new Point(left + 2, y)).Record).First(x => x != first);
            Assert.Same(second, next);
            // Near the bottom of the 300-pixel-high control, below both rows, no record is hit.
            Assert.Null(container.HitTest(new Point(left + 2, 290)).Record);
        }

        [Fact]
        public void StoredPositionOfARemovedColumnIsIgnored()
        {
            var container = new Container { ScreenContainer = new ScreenContainer { Columns = { new ScreenColumn { Name = "NR" }, new ScreenColumn { Name = "NAME" } } } };
            container.UpdateColumns();

            // The array has three entries for two columns; the third matches no column, and the
            // result still holds just NR and NAME, with NAME first.
            container.SetColumnPositions(new[] { 2, 1, 0 });

            Assert.Equal(new[] { "NAME", "NR" }, container.OrderedColumns.Select(x => x.Name));
        }
    }
}
