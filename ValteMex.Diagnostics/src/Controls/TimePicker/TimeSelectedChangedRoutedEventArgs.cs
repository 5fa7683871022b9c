using System;
using System.Windows;

namespace ValteMex.Diagnostics.Controls.TimePicker
{
  /// <summary>
  /// Defines a custom type of routed events which are raised when the selected time has been changed.
  /// </summary>
  public class TimeSelectedChangedRoutedEventArgs : RoutedEventArgs
  {
    /// <summary>
    /// New time selected by a user.
    /// </summary>
    public TimeSpan NewTime { get; set; }

    /// <summary>
    /// Old time selected by a user.
    /// </summary>
    public TimeSpan OldTime { get; set; }

    /// <summary>
    /// Both times stay TimeSpan.Zero until the raiser sets them, so set them before raising the
    /// event.
    /// </summary>
    public TimeSelectedChangedRoutedEventArgs(RoutedEvent routedEvent)
      : base(routedEvent)
    { }
  }
}
