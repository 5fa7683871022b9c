/*
 * Code-behind for the Outcome view; the constructor loads its XAML content.
 */
using System.Windows.Controls;

namespace ValteMex.Diagnostics.View
{
    partial class Outcome
    {
        public Outcome()
        {
            InitializeComponent();
        }

    }
}
