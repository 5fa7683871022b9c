/*
 * WPF validation rule that accepts a name only when it has 3 to 70 characters, all of them ASCII
 * letters, digits or whitespace. Its helper is also used by other rules to read a binding's
 * current source value.
 */
using System.Text.RegularExpressions;
using System.Windows.Controls;
using ValteMex.Diagnostics.Strings;

namespace ValteMex.Diagnostics.Validation
{
    public class NameValidator : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            object boundValue = GetBoundValue(value);

            if (string.IsNullOrWhiteSpace(boundValue?.ToString()))
            {
                return new ValidationResult(false, Resources.DIAGNCFGDATA_IO1_27);
            }

            // Both bounds are inclusive: "Jo" fails and a 70-character name passes.
            // Whitespace-only input was already rejected above.
            if (boundValue.ToString().Length < 3 || boundValue.ToString().Length > 70)
            {
                return new ValidationResult(false, Resources.DIAGNCFGDATA_IO1_28);
            }

            Regex regex = new Regex("^[a-zA-Z0-9\\s]*$");


            if (!regex.IsMatch(boundValue.ToString()))
            {
                return new ValidationResult(false, Resources.DIAGNCFGDATA_IO1_29);
            }

            return ValidationResult.ValidResult;
        }

        internal static object GetBoundValue(object value)
        {
            // When the rule receives a BindingExpression, the helper reads the property named by
            // the binding path from the data item by reflection. The result is the source's
            // current value rather than the value passed in.
            if (value is System.Windows.Data.BindingExpression expression)
            {
                var source = expression.DataItem;
                var propertyName = expression.ParentBinding.Path.Path;
                return source.GetType().GetProperty(propertyName).GetValue(source);
            }
            else
            {
                return value;
            }
        }
    }
}
