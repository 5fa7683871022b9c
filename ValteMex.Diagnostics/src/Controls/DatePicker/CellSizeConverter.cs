using System;
using System.Globalization;
using System.Windows.Data;

namespace ValteMex.Diagnostics.Controls.DatePicker
{
  /// <summary>
  /// Converts an available width to the size of a calendar cell or its container.
  /// </summary>
  public class CellSizeConverter : IValueConverter
  {
    /// <summary>
    /// Seven day columns share the available width in the cell computation.
    /// </summary>
    private const int daysToFitHorizontal = 7;
    private const double minimumValue = 10;

    #region IValueConverter Members 

    /// <summary>
    /// Converts an available width to a cell size.
    /// </summary>
    /// <param name="value">The available width.</param>
    /// <param name="targetType">The target type of the binding source property.</param>
    /// <param name="parameter">"widthCell" or "widthCellContainer".</param>
    /// <param name="culture">The culture to use in the converter.</param>
    /// <returns>The computed size, or 20 if the parameter is missing or not recognized, or the value is NaN.</returns>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      // Unboxing cast: a null or a boxed non-double such as an int throws here.
      var valueConverted = (double)value;
      if (parameter != null && !double.IsNaN(valueConverted))
      {
        // Parameter matching is exact and case-sensitive.
        if (parameter.ToString() == "widthCell")
        {
          // Width 280 gives 280/7 - 10 = 30; below width 126 the result sticks at 8.
          return Math.Max(valueConverted / daysToFitHorizontal - minimumValue, 8);
        }

        if (parameter.ToString() == "widthCellContainer")
        {
          // Width 50 gives 40; widths below 20 yield the floor of 10.
          return Math.Max((valueConverted - minimumValue), minimumValue);
        }
      }

      return 20d;
    }

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <param name="value">-</param>
    /// <param name="targetType">-</param>
    /// <param name="parameter">-</param>
    /// <param name="culture">-</param>
    /// <returns>Nothing. The method throws the NotSupportedException.</returns>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotSupportedException("This is a one-way value converter. ConvertBack method is not supported.");
    }

    #endregion
  }
}
