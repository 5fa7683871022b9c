using System;
using System.Windows;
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

        private void IssueDatePicker_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The view model takes the first date it is given as the control's initial value, and
            // only the dates chosen after it as the issue time.
            IssueDatePicker.SetCurrentValue(DatePicker.SelectedDateProperty, DateTime.Now);
        }
	}
}
