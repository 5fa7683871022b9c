/*
 * Combo box entry that pairs a day count with display text; a count of zero shows the Dont_Skip
 * resource text instead.
 */
using ValteMex.Diagnostics.Strings;

namespace ValteMex.Diagnostics.ViewModel
{
    internal class ComboBoxDaysItem
    {
        public string Text { get; private set; }
        public int Days { get; private set; }

        public ComboBoxDaysItem(int days, string text)
        {
            Days = days;
            Text = Days == 0 ? Resources.Dont_Skip : text;
        }
    }
}
