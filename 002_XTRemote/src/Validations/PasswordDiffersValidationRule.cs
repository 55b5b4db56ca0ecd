using System;
using System.Globalization;
using System.Windows.Controls;

namespace XTRemote.Validations
{
    /// <summary>
    /// Dient zur Validierung von Passwörtern
    /// </summary>
    public sealed class PasswordDiffersValidationRule : ValidationRule
    {
        /// <summary>
        /// The field is kept non-null, so Validate never compares against null.
        /// </summary>
        private string password = string.Empty;

        /// <summary>
        /// Gets or sets a <see cref="string"/> to compare against another passsword.
        /// </summary>
        /// <value>Standardwert ist <see cref="string.Empty"/>.</value>
        public string Password
        {
            get { return password ?? string.Empty; }
            set { password = value ?? string.Empty; }
        }

        #region ValidationRule

        /// <summary>
        /// When overridden in a derived class, performs validation checks on a value.
        /// </summary>
        /// <param name="value">The value from the binding target to check.</param>
        /// <param name="cultureInfo">The culture to use in this rule.</param>
        /// <returns>A <see cref="ValidationResult"/> object.</returns>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // The comparison is case-sensitive and uses the invariant culture rather than ordinal
            // comparison. Null or non-string input always fails.
            if (value is string passwordB && StringComparer.InvariantCulture.Equals(Password, passwordB))
                return new ValidationResult(true, null);
            else
                return new ValidationResult(false, "Die Passwörter sind unterschiedlich.");
        }

        #endregion
    }
}
