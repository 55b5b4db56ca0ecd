using System;
using System.Globalization;
using System.Windows.Controls;

namespace XTRemote.Validations
{
    /// <summary>
    /// Dient zur Validierung einer <see cref="Uri"/>
    /// </summary>
    public sealed class UriValidationRule : ValidationRule
    {
        /// <summary>
        /// Der Standardwert für die PathSeparator-Property.
        /// </summary>
        private const string DefaultPathSeparator = "/";
        /// <summary>
        /// Der Standardwert für die QueryDelimiter-Property.
        /// </summary>
        private const string DefaultQueryDelimiter = "?";

        /// <summary>
        /// Null is replaced by the default separator, so the getter never returns null.
        /// </summary>
        private string pathSeparator;

        /// <summary>
        /// Ruft den zu prüfenden Trennstring des Pfads einer URL ab, oder legt diesen fest.
        /// </summary>
        /// <value>Standartwert ist <see cref="DefaultPathSeparator"/>, wobei hier der Wert <see langword="null"/> gilt.</value>
        public string PathSeparator
        {
            get { return pathSeparator ?? DefaultPathSeparator; }
            set { pathSeparator = value ?? DefaultPathSeparator; }
        }

        /// <summary>
        /// Ruft einen <see cref="bool"/>-Wert ab, der angibt, ob die URL als relative URL zulässig ist, oder legt diesen fest.
        /// </summary>
        /// <value>Standardwert ist <see langword="false"/>.</value>
        public bool AllowRelative { get; set; }

        /// <summary>
        /// Ruft einen <see cref="bool"/>-Wert ab, der angibt, ob die URL ein für die Anwendung unterstütztes Schema muss,
        /// oder legt diesen fest
        /// </summary>
        /// <value>Standardwert ist <see langword="false"/>.</value>
        public bool AllowAnySheme { get; set; }

        /// <summary>
        /// Ruft einen <see cref="bool"/>-Wert ab, der angibt, ob Query-Argumente zulässig sind, oder legt diesen fest.
        /// </summary>
        /// <value>Standardwert ist <see langword="true"/>.</value>
        public bool AllowQuery { get; set; } = true;

        /// <summary>
        /// Ruft einen <see cref="bool"/>-Wert ab, der angibt, ob das HTTP-Schema zulässig ist, oder legt diesen fest.
        /// </summary>
        /// <value>Standardwert ist <see langword="true"/>.</value>
        public bool AllowHttp { get; set; } = true;

        /// <summary>
        /// Ruft einen <see cref="bool"/>-Wert ab, der angibt, ob das HTTPS-Schema zulässig ist, oder legt diesen fest.
        /// </summary>
        /// <value>Standardwert ist <see langword="true"/>.</value>
        public bool AllowHttps { get; set; } = true;

        /// <summary>
        /// Ruft einen <see cref="bool"/>-Wert ab, der angibt, ob das FTP-Schema zulässig ist, oder legt diesen fest.
        /// </summary>
        /// <value>Standardwert ist <see langword="true"/>.</value>
        public bool AllowFtp { get; set; } = true;

        /// <summary>
        /// Ruft einen <see cref="bool"/>-Wert ab, der angibt, ob das FILE-Schema zulässig ist, oder legt diesen fest.
        /// </summary>
        /// <value>Standardwert ist <see langword="true"/>.</value>
        public bool AllowFile { get; set; } = true;

        /// <inheritdoc/>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Prüfe Allgemeine Einstellung
            if (value is string t)
            {
                // Prüfe Validität
                try
                {
                    // With AllowRelative false the constructor throws UriFormatException for
                    // relative input. That input is answered by the catch with the framework
                    // message.
                    Uri uri = null;
                    if (AllowRelative)
                        uri = new Uri(t, UriKind.RelativeOrAbsolute);
                    else
                        uri = new Uri(t, UriKind.Absolute);
                    bool isAbsolute = uri.IsAbsoluteUri;

                    // Prüfe Schema
                    bool result = false;
                    if (isAbsolute)
                    {
                        // Each scheme is matched on the parsed URI, case-insensitively.
                        if (string.Equals(uri.Scheme, System.Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
                        {
                            result = true;
                            if (!AllowHttp)
                                return new ValidationResult(false, "\"http\" ist nicht erlaubt.");
                        }

                        if (string.Equals(uri.Scheme, System.Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                        {
                            result = true;
                            if (!AllowHttps)
                                return new ValidationResult(false, "\"https\" ist nicht erlaubt.");
                        }

                        if (string.Equals(uri.Scheme, System.Uri.UriSchemeFtp, StringComparison.OrdinalIgnoreCase))
                        {
                            result = true;
                            if (!AllowFtp)
                                return new ValidationResult(false, "\"ftp\" ist nicht erlaubt.");
                        }

                        if (string.Equals(uri.Scheme, System.Uri.UriSchemeFile, StringComparison.OrdinalIgnoreCase))
                        {
                            result = true;
                            if (!AllowFile)
                                return new ValidationResult(false, "\"file\" ist nicht erlaubt.");
                        }
                    }                    
                    // Any absolute scheme other than the four above is rejected unless
                    // AllowAnySheme is set. Relative URLs skip the scheme check.
                    if (isAbsolute && !AllowAnySheme && !result)
                        return new ValidationResult(false, "Das Url-Schema \"" + uri.Scheme + "\" ist nicht erlaubt.");

                    if (uri == null)
                        return new ValidationResult(false, "Ungültige Url.");
                    if (!AllowRelative && !isAbsolute)
                        return new ValidationResult(false, "Relative Urls sind nicht erlaubt.");

                    if (!AllowQuery)
                    {
                        // Uri.Query throws for relative URIs, so for those the raw text is
                        // searched for "?".
                        if ((isAbsolute && !string.IsNullOrEmpty(uri.Query)) || (!isAbsolute && t.Contains(DefaultQueryDelimiter)))
                            return new ValidationResult(false, "Urls mit Query sind nicht erlaubt.");
                    }                        

                    // Prüfe den Anfang
                    if (!isAbsolute && !t.StartsWith(PathSeparator))
                        return new ValidationResult(false, "Relative Urls müssen mit \"" + PathSeparator + "\" beginnen.");
                }
                catch (UriFormatException e)
                {
                    return new ValidationResult(false, e.Message);
                }
            }
            // Non-string values, null included, are treated as valid.
            return new ValidationResult(true, null);
        }
    }
}
