/*
 * Code-behind for the advanced settings control, only loading its XAML layout.
 */
using System.Windows.Controls;

namespace ValteMex.Diagnostics.View
{
    public partial class AdvancedSettings : UserControl
    {
        public AdvancedSettings()
        {
            InitializeComponent();

        }
    }
}
