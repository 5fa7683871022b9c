/*
 * Main window code-behind that disposes a disposable DataContext when the window closes.
 */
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
            var disposable = DataContext as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
                // Clearing the DataContext detaches the bindings from the object that was just
                // disposed.
                DataContext = null;
            }

            base.OnClosed(e);
        }
    }
}
