/*
 * Holds a column's current width and a manual-width flag, each kept in a private field behind a
 * plain get/set property with no validation.
 */
using System.Windows.Forms;
using System.Linq.Expressions;

namespace ELVAZO.NetworkClient.WindowsFormsView.WindowsFormsContainer
{
    internal class ColumnInfo
    {
        /// <summary>
        /// Starts at zero, and manual_width at false, until assigned; any int, even negative, is
        /// accepted.
        /// </summary>
        int current_width;

        public int CurrentWidth
        {
            get { return current_width; }
            set { current_width = value; }
        }

        bool manual_width;

        public bool ManualWidth
        {
            get { return manual_width; }
            set { manual_width = value;}
        }
    }
}
