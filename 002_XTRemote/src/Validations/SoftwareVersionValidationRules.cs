using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using XTRemote.Core;

namespace XTRemote.Validations
{
    /// <summary>
    /// Prüft, ob eine Zeichenkette für die Firmwareversion eines <see cref="IRemoteDevice"/> gültig ist
    /// </summary>
    public abstract class SoftwareVersionValidationRule : ValidationRule
    {
        /// <summary>
        /// Repräsentiert/ruft alle gültigen Zeichen ab, welche für die Darstellung einer Versionsnummer gültig sind
        /// </summary>
        public static ReadOnlyCollection<char> VersionValidChars { get; private set; }

        /// <summary>
        /// Repräsentiert/ruft alle gültigen Zeichen ab, welche für die Hauptversion, Nebenversion und Postfix der Firmwareversion gültig sind
        /// </summary>
        public static ReadOnlyCollection<char> PostFixValidChars { get; private set; }

        /// <summary>
        /// The allowed character sets are built once per type and shared by all derived rules.
        /// </summary>
        static SoftwareVersionValidationRule()
        {
            VersionValidChars = "1234567890".ToCharArray().ToList().AsReadOnly();
            // Unlike VersionValidChars, this set also allows the dot, letters and underscore, so
            // it covers the whole string including the postfix.
            PostFixValidChars = "1234567890.ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz".ToCharArray().ToList().AsReadOnly();
        }

        #region ValidationRule

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Null throws instead of returning a failed result, so bindings must not pass null
            // here.
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            // ToString lets non-string values be validated by their text form.
            string t = value.ToString();
            if (!string.IsNullOrWhiteSpace(t))
            {
                char[] chars = t.ToCharArray();
                // Exactly three dots are required, so there are four parts. For example,
                // "0.12.3.beta" passes this step.
                if (chars.All(c => PostFixValidChars.Contains(c)) && chars.Count(c => c == '.') == 3)
                {
                    // Die ersten drei Teile dürfen nur Ziffern enthalten
                    string[] tParts = t.Split('.');
                    // Empty parts pass the digit test, as in "0..1.x". Whether they are accepted
                    // is decided by TryParse. Only major version 0 is accepted here.
                    if (tParts.Take(3).All(p => p.ToCharArray().All(c => VersionValidChars.Contains(c))) &&
                            DeviceFirmwareVersion.TryParse(t, out DeviceFirmwareVersion v) &&
                            !v.IsEmpty && v.Major == 0)
                    {
                        return new ValidationResult(true, null);
                    }
                }
            }
            return new ValidationResult(false, "Bitte geben Sie eine Valide Firmwareversion ein.");
        }

        #endregion
    }

    /// <summary>
    /// Prüft, ob eine Zeichenkette für die Firmwareversion eines XT1 gültig ist
    /// </summary>
    /// <remarks>Die Firmwareversion eines XT1 muss in dieses Format <c>1.2.1</c> gespeichert sein.</remarks>
    public sealed class XT1SoftwareVersionValidationRule : SoftwareVersionValidationRule
    {
        #region ValidationRule

        /// <summary>
        /// Sealed so the XT1 format, with two dots and major version 1, cannot be overridden
        /// further.
        /// </summary>
        public override sealed ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            string t = value.ToString();
            if (!string.IsNullOrWhiteSpace(t))
            {
                char[] chars = t.ToCharArray();
                if (chars.All(c => PostFixValidChars.Contains(c)))
                {
                    // Exactly two dots give three parts, for example "1.2.1". Unlike the base
                    // rule, every part must be non-empty.
                    if (chars.Count(c => c == '.') == 2)
                    {
                        string[] tParts = t.Split('.');
                        if (tParts.All(n => n.Length > 0))
                        {
                            // Only the first two parts are limited to digits. The third part may
                            // hold letters or an underscore, as in "1.2.rc1".
                            if (tParts[0].ToCharArray().All(c => VersionValidChars.Contains(c)) &&
                                    tParts[1].ToCharArray().All(c => VersionValidChars.Contains(c)) &&
                                    DeviceFirmwareVersion.TryParse(value.ToString(), out DeviceFirmwareVersion v) &&
                                    !v.IsEmpty && v.Major == 1)
                            {
                                return new ValidationResult(true, null);
                            }
                        }
                    }
                }
            }
            return new ValidationResult(false, "Bitte geben Sie eine Valide Firmwareversion ein.");
        }

        #endregion
    }
}
