/*
 * Clamps integers, given directly or parsed from text, into an inclusive range, and steps a text
 * value up or down by one without leaving that range.
 */
using System;

namespace ValteMex.Diagnostics.Controls.TimePicker
{
    public static class MathUtil
    {
        public static int IncrementDecrementNumber(string num, int minValue, int maxVal, bool increment)
        {
            // Text that does not parse gives 0 without clamping, but the step below clamps. With
            // range 1..12, "x" becomes 1 whether stepping up or down, and "12" stepped up stays
            // 12.
            var newNum = ValidateNumber(num, minValue, maxVal);

            if (increment)
                newNum = Math.Min(newNum + 1, maxVal);
            else
                newNum = Math.Max(newNum - 1, minValue);

            return newNum;
        }

        public static int ValidateNumber(string newNum, int minValue, int maxValue)
        {
            int num;

            if (int.TryParse(newNum, out num) == false)
                return 0;

            return ValidateNumber(num, minValue, maxValue);
        }

        public static int ValidateNumber(int newNum, int minValue, int maxValue)
        {
            newNum = Math.Max(newNum, minValue);
            newNum = Math.Min(newNum, maxValue);

            return newNum;
        }
    }
}
