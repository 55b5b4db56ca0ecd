/*
 * Accepts any string of at least two characters as a sensor version.
 */
using System.Globalization;
using System.Windows.Controls;

namespace XTRemote.Validations
{
    /// <summary>
    /// Prüft, ob eine Zeichenkette für die Sensorversion gültig ist
    /// </summary>
    public sealed class SensorVersionValidationRule : ValidationRule
    {
        #region ValidationRule

        /// <summary>
        /// An empty string, a single character such as "7", or a non-string value fails.
        /// </summary>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo) =>
            value is string t && t.Length > 1 ?
                new ValidationResult(true, null) :
                new ValidationResult(false, "Bitte geben Sie eine valide Sensorversion ein.");

        #endregion
    }
}
