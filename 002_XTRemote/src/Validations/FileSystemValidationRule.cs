/*
 * Validates a path string for WPF bindings in a fixed order: the extension requirement, rejection
 * of UNC roots and network drives, classification of the entry as file or directory through
 * FileInfo, the allowed-kind checks and, when RequireAccessableAndExist is set, existence.
 * Exceptions raised while inspecting the path become German error messages, but access and I/O
 * errors only fail validation when existence is required; otherwise the value passes. The five
 * settings are plain properties read on each call.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security;
using System.Windows.Controls;

namespace XTRemote.Validations
{
    /// <summary>
    /// Prüft, ob eine Zeichenkette einen gültigen Besteht auf ein Verzeichnis oder eine Datei im Dateisystem führt
    /// </summary>
    public sealed class FileSystemValidationRule : ValidationRule
    {
        #region ValidationRule

        /// <inheritdoc/>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Non-string values, including null, skip every check and reach the success result at
            // the end.
            if (value is string t)
            {
                // Prüfe Dateierweiterung des Namens
                if (AllowFilename && RequireFilenameExtension && string.IsNullOrWhiteSpace(Path.GetExtension(t)))
                    return new ValidationResult(false, "Der Pfad der Datei hat keine Dateinamenerweiterung.");

                // Prüfe UNC-Pfad
                if (!AllowUNC)
                {
                    // Netzwerkpfad
                    string pathRoot = Path.GetPathRoot(t);
                    // A root such as \\server\share marks a UNC path; a drive-letter root is also
                    // rejected when DriveInfo reports it as a network drive, so a mapped drive
                    // like Z:\ fails too.
                    if (pathRoot?.StartsWith(@"\\") == true)
                        return new ValidationResult(false, "UNC-Pfade sind nicht erlaubt.");
                    else if (!string.IsNullOrEmpty(pathRoot) && new DriveInfo(pathRoot).DriveType == DriveType.Network)
                        return new ValidationResult(false, "UNC-Pfade sind nicht erlaubt.");
                }

                // Prüfe Validität des Dateisystempfads
                bool? isDirectory = null;
                // Everything from here can throw on malformed or inaccessible paths; the catch
                // blocks below turn each exception type into its own message.
                try
                {
                    // Prüfe Dateisystemeintrag
                    FileInfo info = new FileInfo(t);
                    // Refresh loads the entry's current state so the attribute lookup below
                    // reflects the file system at validation time.
                    info.Refresh();
                    // When the entry is missing, its kind is inferred: input equal to its own file
                    // name, e.g. "report.txt", counts as a file, while "C:\data\report.txt" has
                    // Name "report.txt", differs from the input and therefore counts as a
                    // directory.
                    if (info.Attributes == (FileAttributes) (-1))
                        isDirectory = !StringComparer.InvariantCulture.Equals(t, info.Name); // Wenn der Dateiname falsch geschrieben wurde, dann liefert Attributes -1
                    else
                        isDirectory = (info.Attributes & FileAttributes.Directory) != 0;
                    // Reject the kind the settings exclude; the extension rule is checked again on
                    // the FileInfo so it also holds once the kind is known.
                    if (isDirectory.HasValue)
                    {
                        if (isDirectory.Value && !AllowDirectory)
                            return new ValidationResult(false, "Der Pfad entspricht einem Verzeichnis.");
                        else if (!isDirectory.Value && !AllowFilename)
                            return new ValidationResult(false, "Der Pfad entspricht einer Datei.");
                        else if (!isDirectory.Value && AllowFilename && RequireFilenameExtension && string.IsNullOrEmpty(info.Extension))
                            return new ValidationResult(false, "Der Pfad der Datei hat keine Dateinamenerweiterung.");
                    }

                    // Prüfe, ob es den Dateisystemeintrag gibt
                    if (RequireAccessableAndExist)
                    {
                        if (isDirectory.HasValue)
                        {
                            if (isDirectory.Value)
                            {
                                // Directory.Exists is needed for the directory case because
                                // FileInfo.Exists is false for directories.
                                if (!Directory.Exists(info.FullName))
                                    return new ValidationResult(false, "Das Verzeichnis existiert nicht.");
                            }
                            else
                            {
                                if (!info.Exists)
                                    return new ValidationResult(false, "Die Datei existiert nicht.");
                            }
                        }
                        else
                            return new ValidationResult(false, "Der Pfad existiert nicht.");
                    }
                }
                catch (ArgumentNullException)
                {
                    // ArgumentNullException derives from ArgumentException, so it must be caught
                    // before it or this message would never be produced.
                    return new ValidationResult(false, "Der Pfad ist leer.");
                }
                catch (SecurityException)
                {
                    // Permission errors only fail validation when existence is required; otherwise
                    // control falls through to the success result. isDirectory is still null if
                    // the failure happened before the kind was determined, which selects the
                    // generic path message.
                    if (RequireAccessableAndExist)
                    {
                        if (isDirectory.HasValue)
                        {
                            if (isDirectory.Value)
                                return new ValidationResult(false, "Sie besitzen nicht die erforderlichen Rechte um auf das Verzeichnis zuzugreifen.");
                            else
                                return new ValidationResult(false, "Sie besitzen nicht die erforderlichen Rechte um auf die Datei zuzugreifen.");
                        }
                        else
                            return new ValidationResult(false, "Sie besitzen nicht die erforderlichen Rechte um auf den Pfad zuzugreifen.");
                    }
                }
                catch (ArgumentException)
                {
                    return new ValidationResult(false, "Der Pfad ist leer oder enthält ungültige Zeichen.");
                }
                catch (UnauthorizedAccessException) //UnauthorizedAccessException
                {
                    if (RequireAccessableAndExist)
                    {
                        if (isDirectory.HasValue)
                        {
                            if (isDirectory.Value)
                                return new ValidationResult(false, "Der Zugriff auf das Verzeichnis wurde verweigert.");
                            else
                                return new ValidationResult(false, "Der Zugriff auf die Datei wurde verweigert.");
                        }
                        else
                            return new ValidationResult(false, "Der Zugriff auf den Pfad wurde verweigert.");
                    }
                }
                catch (PathTooLongException)
                {
                    // PathTooLongException and FileNotFoundException derive from IOException and
                    // must stay above the IOException handler to keep their own messages.
                    return new ValidationResult(false, "Der Pfad ist zu lang.");
                }
                catch (NotSupportedException)
                {
                    return new ValidationResult(false, "Der Pfad enthält ein \":\" in Verzeichnis- oder Dateinamen.");
                }
                catch (FileNotFoundException)
                {
                    // A missing entry reported by exception is treated like the existence check
                    // above and only matters when existence is required.
                    if (RequireAccessableAndExist)
                    {
                        if (isDirectory.HasValue)
                        {
                            if (isDirectory.Value)
                                return new ValidationResult(false, "Das Verzeichnis existiert nicht.");
                            else
                                return new ValidationResult(false, "Die Datei existiert nicht.");
                        }
                        else
                            return new ValidationResult(false, "Der Pfad existiert nicht.");
                    }
                }
                catch (IOException) //IOException
                {
                    // Any other I/O failure likewise lets the value pass unless existence is
                    // required.
                    if (RequireAccessableAndExist)
                    {
                        if (isDirectory.HasValue)
                        {
                            if (isDirectory.Value)
                                return new ValidationResult(false, "Auf das Verzeichnis konnte nicht zugegriffen werden.");
                            else
                                return new ValidationResult(false, "Auf die Datei konnte nicht zugegriffen werden.");
                        }
                        else
                            return new ValidationResult(false, "Auf den Pfad konnte nicht zugegriffen werden.");
                    }
                }
                catch (Exception)
                {
                }
            }
            // Reached for non-string input, for exceptions the handlers above let through and for
            // every path that passed all checks.
            return new ValidationResult(true, null);
        }
        #endregion

        #region Einstellungen

        /// <summary>
        /// Gibt an, ob auch der Pfad zu Dateien mit ausgewertet werden soll.
        /// </summary>
        /// <value>Standardwert ist <see langword="true"/>.</value>
        public bool AllowFilename { get; set; } = true;

        /// <summary>
        /// Gibt an, ob Dateinamen eine Dateierweiterung besitzen müssen.
        /// </summary>
        /// <value>Standardwert ist <see langword="false"/>.</value>
        public bool RequireFilenameExtension { get; set; }

        /// <summary>
        /// Gibt an, ob auch der Pfad zu Verzeichnissen mit ausgewertet werden soll.
        /// </summary>
        /// <value>Standardwert ist <see langword="true"/>.</value>
        public bool AllowDirectory { get; set; } = true;

        /// <summary>
        /// Gibt an, ob auch der Pfad zu Verzeichnissen außerhalb des lokalen Rechners ausgewertet werden soll.
        /// </summary>
        /// <value>Standardwert ist <see langword="true"/>.</value>
        public bool AllowUNC { get; set; } = true;

        /// <summary>
        /// Gibt an, ob das Ziel zugänglich sein bzw. existieren muss.
        /// </summary>
        /// <value>Standardwert ist <see langword="false"/>.</value>
        public bool RequireAccessableAndExist { get; set; }

        #endregion
    }
}
