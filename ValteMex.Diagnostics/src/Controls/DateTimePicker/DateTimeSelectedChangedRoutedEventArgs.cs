/*
 * Routed event arguments that inherit the date-selection arguments and add no members of their
 * own.
 */
using System.Windows;
using ValteMex.Diagnostics.Controls.DatePicker;

namespace ValteMex.Diagnostics.Controls.DateTimePicker
{
  public class DateTimeSelectedChangedRoutedEventArgs : DateSelectedChangedRoutedEventArgs
  {
    /// <summary>
    /// Passes the routed event unchanged to the base constructor.
    /// </summary>
    public DateTimeSelectedChangedRoutedEventArgs(RoutedEvent routedEvent)
      : base(routedEvent)
    { }
  }
}
