using System;
using System.Windows;

namespace ValteMex.Diagnostics.View
{
    internal partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Disposes the view model when the window closes, then clears it so bindings let it
            // go.
            var idc = DataContext as IDisposable;
            if (idc != null)
            {
                idc.Dispose();
                DataContext = null;
            }

            base.OnClosed(e);
        }
    }
}
