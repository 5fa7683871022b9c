/*
 * A validation rule that unwraps the bound value, then rejects blank input and anything not shaped
 * as one @ between non-blank parts, with a dot after it.
 */
using System.Text.RegularExpressions;
using System.Windows.Controls;
using ValteMex.Diagnostics.Strings;

namespace ValteMex.Diagnostics.Validation
{
    /// <summary>
    /// Checks an e-mail address: it must not be blank and must look like name@domain.tld.
    /// </summary>
    public class EmailAddressValidator : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            object boundValue = NameValidator.GetBoundValue(value);

            if (string.IsNullOrWhiteSpace(boundValue?.ToString()))
            {
                return new ValidationResult(false, Resources.DIAGNCFGDATA_IO1_30);
            }

            if (!Regex.IsMatch(boundValue.ToString(), "^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$"))
            {
                return new ValidationResult(false, Resources.DIAGNCFGDATA_IO1_31);
            }

            return ValidationResult.ValidResult;
        }
    }
}
