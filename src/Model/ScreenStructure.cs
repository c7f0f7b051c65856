/*
 * Holds the screen model the view draws: a screen is a tree of ScreenElement nodes, each screen
 * element type adding its own data, such as an input field, an image, a function, or a container
 * whose columns and records form a table. ScreenStructure is the root of one screen. Message,
 * status and save-dialog classes carry single requests outside that tree. The extension methods
 * search the whole tree depth-first, so callers can find a field or element at any depth without
 * walking Elements by hand.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ELVAZO.NetworkClient.Model.Enums;

namespace ELVAZO.NetworkClient.Model
{
    /// <summary>
    /// Lage eines Elements im Bildschirm (Zeile/Spalte und Ausdehnung in Zeichen).
    /// </summary>
    [Serializable]
    public class Position
    {
        /// <summary>
        /// Row and Column are counted in character cells, not pixels; WindowsFormsView multiplies
        /// them by its cell size, so Row 3, Column 10 lands at 72 px down and 80 px across.
        /// </summary>
        public int Row { get; set; }
        public int Column { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    /// <summary>
    /// Ein Bildschirm der Session, wie ihn der Server sendet.
    /// </summary>
    [Serializable]
    public class ScreenStructure : ScreenElement
    {
        public string ProgramName { get; set; }
        public string MaskName { get; set; }
        /// <summary>
        /// The attribute targets the property's compiler-generated backing field, so binary
        /// serialization leaves the icon out and it comes back null after deserializing.
        /// </summary>
        [field: NonSerialized]
        public IconSet Icon { get; set; }
        [field: NonSerialized]
        public ConfigPresentationMask MaskPresentationConfig { get; set; }
        public int RequestedContainerSize { get; set; }
        /// <summary>
        /// Starts as an empty list, so code can add policy entries without a null check.
        /// </summary>
        public List<string> Policy { get; set; } = new List<string>();
        public bool PolicyApplied { get; set; }
        public bool HasPolicy { get; set; }
        public ScreenField PolicyFocus { get; set; }
    }

    [Serializable]
    public class ScreenStructureMenu : ScreenStructure
    {
        public bool IsRegistered { get; set; }
    }

    [Serializable]
    public class ScreenMenuTree : ScreenElement
    {
        public Menufile Menufile { get; set; }
    }

    [Serializable]
    public class ScreenField : ScreenElement
    {
        public string Data { get; set; }
        public string Description { get; set; }
        public FieldDisplayMode DisplayMode { get; set; }
        /// <summary>
        /// Kept apart from the screen-level HasPolicy; the shown code sets and reads neither of the
        /// two.
        /// </summary>
        public bool HasPolicy { get; set; }
        public bool MustModify { get; set; }
        public bool MustVisit { get; set; }
        public bool MustNotBlank { get; set; }
        public bool MustBlank { get; set; }
        public bool SelectText { get; set; }
        public bool Hidden { get; set; }
        public bool Invisible { get; set; }
        public decimal? RangeLow { get; set; }
        public decimal? RangeHigh { get; set; }
        public string InfoBox { get; set; }
        public Color? ColorField { get; set; }
        public Color? ColorText { get; set; }
        public Color? ColorTitle { get; set; }

        /// <summary>
        /// True for null, an empty string and a string of blanks alike, so "   " counts as empty.
        /// </summary>
        public bool IsEmpty()
        {
            return string.IsNullOrWhiteSpace(this.Data);
        }
    }

    [Serializable]
    public class ScreenImage : ScreenElement
    {
        /// <summary>
        /// Not serialized for the same reason as the screen's Icon, so a deserialized image has to
        /// be loaded again.
        /// </summary>
        [field: NonSerialized]
        public ResourceMultiSizeImage Image { get; set; }
        /// <summary>
        /// Das Bild liegt im IFS des Servers und wird übertragen; sonst ist Name ein lokaler Pfad.
        /// </summary>
        public bool IfsImage { get; set; }
        public long? Size { get; set; }
    }

    [Serializable]
    public class ScreenFunctionExternalApp : ScreenFunction
    {
        public string CommandLine { get; set; }
    }

    [Serializable]
    public class ScreenContainer : ScreenElement
    {
        /// <summary>
        /// Both lists are get-only and created with the container, so they are never null, only
        /// possibly empty.
        /// </summary>
        public List<ScreenColumn> Columns { get; } = new List<ScreenColumn>();
        public List<ScreenRecord> Records { get; } = new List<ScreenRecord>();

        /// <summary>
        /// Looks only at the direct SubRecords of the top-level records; a sub-record's own
        /// sub-records are not considered.
        /// </summary>
        public bool HasSubRecords
        {
            get { return this.Records.Any(x => x.SubRecords.Count > 0); }
        }
    }

    [Serializable]
    public class ScreenColumn : ScreenElement
    {
        public string TextSmall { get; set; }
        public string TextWide { get; set; }
        /// <summary>
        /// Breite in Zeichen.
        /// </summary>
        public int Width { get; set; }
        public DataType DataType { get; set; }
        public ScreenColumnAlignment Alignment { get; set; }
        public Color? AlternativeColor { get; set; }
    }

    [Serializable]
    public class ScreenRecord : ScreenElement
    {
        public string Key { get; set; }
        /// <summary>
        /// Defaults to true, so a record is selectable unless the builder clears it.
        /// </summary>
        public bool Selectable { get; set; } = true;
        public List<ScreenCell> Cells { get; } = new List<ScreenCell>();
        public List<ScreenRecord> SubRecords { get; } = new List<ScreenRecord>();
    }

    [Serializable]
    public class ScreenCell : ScreenElement
    {
        /// <summary>
        /// The array is kept as given, not copied; a null array makes FirstLine and Text throw.
        /// </summary>
        public ScreenCell(string[] lines)
        {
            this.Lines = lines;
        }

        public string[] Lines { get; private set; }
        /// <summary>
        /// Gives "" for an empty array instead of throwing, so { } yields "" and { "A", "B" }
        /// yields "A".
        /// </summary>
        public string FirstLine { get { return this.Lines.Length > 0 ? this.Lines[0] : ""; } }
        /// <summary>
        /// Joins with the platform newline, so { "A", "B" } becomes "A\r\nB" on Windows.
        /// </summary>
        public string Text { get { return string.Join(Environment.NewLine, this.Lines); } }
        public ScreenCellEffect Effect { get; set; }
        [field: NonSerialized]
        public ResourceMultiSizeImage Image { get; set; }
    }

    public class ScreenStatus
    {
        public string Text { get; set; }
    }

    public class ScreenMessage
    {
        public string Text { get; set; }
        public MessageType MessageType { get; set; }
        public MessageButtons Buttons { get; set; }
    }

    public class ScreenDialogSave
    {
        public string Title { get; set; }
        public string Filename { get; set; }
        public string Filter { get; set; }
        public string InitialDir { get; set; }
        public int FilterIndex { get; set; }
    }

    public static class ScreenElementExtensions
    {
        /// <summary>
        /// Alle Elemente des Baumes (auch die Unterelemente), die der Bedingung entsprechen.
        /// </summary>
        public static IEnumerable<ScreenElement> WhereScreenElement(this IEnumerable<ScreenElement> elements, Func<ScreenElement, bool> predicate)
        {
            // Walks the tree depth-first in pre-order and lazily: each element is tested before
            // its children, and children are searched even when their parent fails the predicate.
            foreach (var element in elements)
            {
                if (predicate(element)) yield return element;
                // Recursion on Elements assumes every element has a non-null child list.
                foreach (var child in element.Elements.WhereScreenElement(predicate)) yield return child;
            }
        }

        public static ScreenElement FindScreenElement(this IEnumerable<ScreenElement> elements, Func<ScreenElement, bool> predicate)
        {
            // Because the walk is lazy, the search stops at the first match in pre-order, and null
            // comes back when nothing matches.
            return elements.WhereScreenElement(predicate).FirstOrDefault();
        }

        public static ScreenField FindScreenField(this IEnumerable<ScreenElement> elements, Func<ScreenField, bool> predicate)
        {
            // The type test runs first, so the predicate only ever sees ScreenField instances, and
            // the cast of the result cannot fail.
            return elements.FindScreenElement(x => x is ScreenField && predicate((ScreenField)x)) as ScreenField;
        }

        /// <summary>
        /// Füllt den Text rechts mit Leerzeichen auf oder kürzt ihn, so dass er genau length Zeichen hat.
        /// </summary>
        public static string PadExactRight(this string text, int length)
        {
            // Pads, then cuts to length: "abc" with 5 gives "abc  ", "abcdef" with 3 gives "abc",
            // null gives only spaces, and a negative length throws.
            return (text ?? "").PadRight(length).Substring(0, length);
        }
    }
}
