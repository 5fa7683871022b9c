using System.Windows.Controls;

namespace ValteMex.Diagnostics.View
{
    partial class Configuration
    {
        public Configuration()
        {
            // Builds the controls declared in this view's XAML; they are null until then.
            InitializeComponent();
        }
	}
}
