/*
 * WPF validation rule that requires a non-empty set of files whose combined size stays within
 * 2,147,483,648 bytes. It reads the bound value the same way the name rule does.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using ValteMex.Diagnostics.Strings;
using ValteMex.Diagnostics.View;

namespace ValteMex.Diagnostics.Validation
{
    public class UploadFilesValidator : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            object boundValue = NameValidator.GetBoundValue(value);
            ValidationResult result = null;

            IEnumerable<System.IO.FileInfo> files = boundValue as IEnumerable<System.IO.FileInfo>;
            List<System.IO.FileInfo> logFilesToSend = files?.ToList();

            // A null value, or anything that is not a sequence of FileInfo, takes the same branch
            // as an empty list.
            if (logFilesToSend == null || !logFilesToSend.Any())
            {
                result = new ValidationResult(false, Resources.DIAGNCFGDATA_IO1_41);
            }
            else if (logFilesToSend.Select(x => x.Length).Sum() > 2147483648) //2GB
            {
                result = new ValidationResult(false, string.Format(Resources.DIAGNCFGDATA_IO1_35, ByteToKiloByteConverter.SizeSuffix(2147483648, 1)));
            }
            else
            {
                result = new ValidationResult(true, null);
            }

            return result;
        }
    }
}
