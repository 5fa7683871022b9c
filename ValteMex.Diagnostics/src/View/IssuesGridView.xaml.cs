/*
 * Code-behind for the issues grid user control, with an empty constructor.
 */
using System.Windows.Controls;

namespace ValteMex.Diagnostics.View
{
    public partial class IssuesGridView : UserControl
    {
        public IssuesGridView()
        {
        }
    }
}
