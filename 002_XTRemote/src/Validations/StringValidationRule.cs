using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace XTRemote.Validations
{
    /// <summary>
    /// Prüft, ob eine Zeichenkette gültig ist
    /// </summary>
    public sealed class StringValidationRule : ValidationRule
    {
        #region ValidationRule

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value is string t)
            {
                // Prüfe Empty
                if (t.Length == 0 && AllowEmpty)
                    return new ValidationResult(true, null);

                // Prüfe MinLength und MaxLength
                if (MinLength.HasValue && t.Length < MinLength.Value)
                    return new ValidationResult(false, "Der Wert ist zu kurz.");
                // MaxLength is compared as a nullable. It only applies when set, because the
                // HasValue test comes first.
                if (MaxLength.HasValue && t.Length > MaxLength)
                    return new ValidationResult(false, "Der Wert ist zu lang.");

                // The character checks below run in a fixed order, and the first failing one
                // decides the message.
                char[] chars = t.ToCharArray();
                // Prüfe auf Leerzeichen
                if (!AllowWhitespace)
                {
                    if (chars.Any(c => char.IsWhiteSpace(c)))
                        return new ValidationResult(false, "Der Wert enthält Leerzeichen.");
                }
                // Prüfe auf Buchstaben
                if (!AllowAlphabet)
                {
                    // char.IsLetter also matches non-Latin letters such as "ä".
                    if (chars.Any(c => char.IsLetter(c)))
                        return new ValidationResult(false, "Der Wert enthält Buchstaben.");
                }
                // Prüfe auf Zahlen
                if (!AllowNumbers)
                {
                    if (chars.Any(c => char.IsDigit(c)))
                        return new ValidationResult(false, "Der Wert enthält Ziffern.");
                }
                // Prüfe auf Großbuchstaben
                if (!AllowUppercase)
                {
                    // Case checks run independently of AllowAlphabet. If AllowAlphabet is false,
                    // letters are already rejected above.
                    if (chars.Any(c => char.IsUpper(c)))
                        return new ValidationResult(false, "Der Wert enthält Großbuchstaben.");
                }
                // Prüfe auf Kleinbuchstaben
                if (!AllowLowercase)
                {
                    if (chars.Any(c => char.IsLower(c)))
                        return new ValidationResult(false, "Der Wert enthält Kleinbuchstaben.");
                }

                // Prüfe auf Pattern
                if (!string.IsNullOrEmpty(pattern) && !Regex.IsMatch(t, pattern))
                    return new ValidationResult(false, "Die Formatierung ist ungültig.");
            }

            return new ValidationResult(true, null);
        }

        #endregion

        /// <summary>
        /// An empty pattern means no pattern check. The setter keeps the field non-null.
        /// </summary>
        private string pattern = string.Empty;

        /// <summary>
        /// Gibt an, ob zwischen Leerzeichen zugelässig sind
        /// </summary>
        public bool AllowWhitespace { get; set; } = true;

        /// <summary>
        /// Gibt an, ob Zahlen zugelässig sind
        /// </summary>
        public bool AllowNumbers { get; set; } = true;

        /// <summary>
        /// Gibt an, ob Buchstaben zugelässig sind
        /// </summary>
        public bool AllowAlphabet { get; set; } = true;

        /// <summary>
        /// Gibt an, ob Großbuchstaben zugelässig sind
        /// </summary>
        public bool AllowUppercase { get; set; } = true;

        /// <summary>
        /// Gibt an, ob Kleinbuchstaben zugelässig sind
        /// </summary>
        public bool AllowLowercase { get; set; } = true;

        /// <summary>
        /// Gibt an, ob ein Leerstring zulässig ist
        /// </summary>
        public bool AllowEmpty { get; set; } = false;

        /// <summary>
        /// Ruft die minimale Länge des zulässigen <see cref="string"/> ab, oder legt diese fest
        /// </summary>
        public int? MinLength { get; set; }

        /// <summary>
        /// Ruft die maximale Länge des zulässigen <see cref="string"/> ab, oder legt diese fest
        /// </summary>
        public int? MaxLength { get; set; }

        /// <summary>
        /// Ruft ein regulären Ausdruck ab, welcher für die Validierung des zu prüfenden <see cref="string"/>s verwendet wird, oder lelgt diesen fest
        /// </summary>
        public string RegexPattern
        {
            get { return pattern ?? string.Empty; }
            set { pattern = value ?? string.Empty; }
        }
    }
}
