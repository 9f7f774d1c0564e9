/*
 * A WPF validation rule that treats null as empty text and accepts a value only when its
 * ToString() text is non-empty.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule        
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Starts as invalid with no error content, which is the result returned for null or
            // empty input.
            var result = new System.Windows.Controls.ValidationResult(false, null);

            if (value == null)
            {
                value = string.Empty;
            }

            // Only length is checked, so the number 0 (text "0") and whitespace-only text both
            // pass.
            if (value.ToString().Length > 0)
            {
                result = new System.Windows.Controls.ValidationResult(true, "Content is not required");
            }

            return result;
        }
    }
}
