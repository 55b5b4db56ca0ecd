using System.Globalization;
using System.Windows.Controls;
using XTRemote.Core;

namespace XTRemote.Validations
{
    /// <summary>
    /// Dient zur Validierung einer MAC
    /// </summary>
    public sealed class MACValidationRule : ValidationRule
    {
        /// <inheritdoc/>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            #region Argumentvalidierung

            // Prüfe, ob die Zeichenkette leer ist
            string t = value as string;
            // Non-string values become null through the cast and are handled like an empty input.
            // With the default IgnoreEmpty they count as valid.
            if (string.IsNullOrEmpty(t))
                return IgnoreEmpty ? new ValidationResult(true, null) : new ValidationResult(false, "Die MAC darf nicht leer sein.");

            // Prüfe, ob die Zeichenkette eine gültige MAC repräsentiert
            if (MAC.TryParse(t, out _))
                return new ValidationResult(true, null);

            #endregion

            // Any non-empty text that MAC.TryParse rejects ends here.
            return new ValidationResult(false, "Die Zeichenkette ist ungültig oder repräsentiert keine MAC.");
        }

        /// <summary>
        /// Ruft einen Wert ab, der angibt, dass der Test ignoriert wird, wenn die Eingabe leer ist,
        /// oder legt diesen fest.
        /// </summary>
        public bool IgnoreEmpty { get; set; } = true;
    }
}
