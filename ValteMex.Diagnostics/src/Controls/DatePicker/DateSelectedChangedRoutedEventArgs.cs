using System.Windows;

namespace ValteMex.Diagnostics.Controls.DatePicker
{
  /// <summary>
  /// Defines a custom type of routed events which are raised when the selected date has been changed.
  /// </summary>
  public class DateSelectedChangedRoutedEventArgs : RoutedEventArgs
  {
    public DateSelectedChangedRoutedEventArgs(RoutedEvent routedEvent)
      : base(routedEvent)
    { }
  }
}
