/*
 * Code-behind for the Progress view; the constructor loads its XAML content.
 */
using System.Windows.Controls;

namespace ValteMex.Diagnostics.View
{
    partial class Progress
    {
        public Progress()
        {
            InitializeComponent();
        }

    }
}
