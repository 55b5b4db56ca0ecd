using System.Globalization;
using System.Windows.Controls;

namespace XTRemote.Validations
{
    /// <summary>
    /// Only allows an object to be validated that is not null or an empty string.
    /// </summary>
    public sealed class NotEmptyValidationRule : ValidationRule
    {
        #region Settings

        /// <summary>
        /// Gets the <see cref="string"/> value to use to describe the property value that is being validated.
        /// </summary>
        /// <value>The default value is <see langword="null"/>.</value>
        public string PropertyDescription { get; set; }

        #endregion

        #region ValidationRule

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {

            // Non-string values such as numbers become null through the cast and are therefore
            // always rejected as empty. Whitespace-only text passes.
            if (string.IsNullOrEmpty(value as string))
            {
                // Without a description the generic message is used. Otherwise the description is
                // quoted inside the message.
                return string.IsNullOrEmpty(PropertyDescription) ?
                        new ValidationResult(false, "Der Wert darf nicht leer sein.") :
                        new ValidationResult(false, "Der Wert \"" + PropertyDescription + "\" darf nicht leer sein.");
            }
            else
                return new ValidationResult(true, null);
        }

        #endregion
    }
}
