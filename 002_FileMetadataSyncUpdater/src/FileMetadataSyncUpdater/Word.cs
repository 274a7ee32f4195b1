/*
 * Pushes vault property values into the custom document properties and document variables of Word
 * files whose names start with CyviRel_, using Aspose.Words. UpdateDocumentMetadata loads the file
 * and calls UpdatePropertiesInWordDocument, which reads per-vault options from the registry,
 * collects matching names, fetches raw property values once and converts decimals and dates before
 * writing them. The caller refreshes fields and saves only when something changed. For the
 * duration of the update the thread culture is switched to the configured culture and restored in
 * a finally block. GetSupportedExtensions builds its list from the Aspose LoadFormat enum filtered
 * by IsMicrosoftWordFormat.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using CyviRelAPI;
using CyviRel.FileMetadataSync.FileFormats;
using CyviRel.Common;
using Aspose.Words;
using Aspose.Words.Properties;
using Aspose.Words.Fields;

namespace CyviRel.FileMetadataSync.FileFormats
{
    public class Word : IFileUpdater
    {
        /// <summary>
        /// Configuration options for Word documents
        /// </summary>
        public class Options
        {
            /// <summary>
            /// true to precovert numeric properties and variables to strings before applying them;
            /// false to leave as is
            /// </summary>
            public bool PreconvertNumbers { get; set; }

            /// <summary>
            /// Culture to use in string conversions done before applying property values
            /// </summary>
            public System.Globalization.CultureInfo PreconversionCulture { get; set; } = System.Threading.Thread.CurrentThread.CurrentCulture;

            /// <summary>
            /// Reads options from registry
            /// </summary>
            /// <param name="key">The registry key from where options are read</param>
            public void ReadFromRegistry(String key)
            {
                // FormattingLocale, when present, replaces the default current-thread culture;
                // CreateSpecificCulture turns a neutral name into a specific culture.
                RegValue reg = RegistryHelper.ReadRegValue(RegistryHelper.HKEY_LOCAL_MACHINE,
                    RegistryHelper.enumRegistryAccessFlags.KEY_READ, key, "FormattingLocale");
                if (null != reg)
                {
                    PreconversionCulture = System.Globalization.CultureInfo.CreateSpecificCulture(reg.GetValue().ToString());
                }

                reg = RegistryHelper.ReadRegValue(RegistryHelper.HKEY_LOCAL_MACHINE,
                    RegistryHelper.enumRegistryAccessFlags.KEY_READ, key, "PreconvertNumbers");
                if (null != reg)
                {
                    // The registry value is unboxed as int, so it must be stored as a 32-bit
                    // number; any nonzero value turns preconversion on.
                    PreconvertNumbers = (int)reg.GetValue() != 0;
                }
            }
        }

        /// <summary>
        /// Sets the Aspose.Words license once, before the class is first used.
        /// </summary>
        static Word()
        {
            Aspose.Words.License license = new License();
            license.SetLicense("Aspose.Total.lic");
        }

        #region IFileUpdater implementation

        bool IFileUpdater.UpdateDocumentMetadata(Vault vault, ObjVer objver, string srcFile, string dstFile)
        {
            var document = new Document(srcFile);
            
            bool modified = UpdatePropertiesInWordDocument(vault, objver, document);

            if (modified)
            {
                // Refreshing fields lets fields that show properties or variables display the new
                // values before the file is saved.
                document.UpdateFields();
                document.Save(dstFile);
            }

            return modified;
        }

        System.Collections.Generic.IEnumerable<string> IFileUpdater.GetSupportedExtensions()
        {
            // The list is built at call time from every LoadFormat value; LoadFormatToExtension
            // throws ArgumentException for formats that have no extension, and those are skipped.
            IList<string> extensions = new List<string>();
            var loadFormats = Enum.GetValues(typeof(Aspose.Words.LoadFormat));
            foreach (LoadFormat loadFormat in loadFormats)
            {
                if (IsMicrosoftWordFormat(loadFormat))
                {
                    try
                    {
                        extensions.Add(Aspose.Words.FileFormatUtil.LoadFormatToExtension(loadFormat));
                    }
                    catch (ArgumentException)
                    {
                    }
                }
            }
            return extensions;
        }
        #endregion

        #region CyviRel Specific Word Implementation

        public const string CYVIREL_REFERENCE_PREFIX = "CyviRel_";

        /// <summary>
        /// Returns true for the nine listed Word load formats and false for any other.
        /// </summary>
        public static bool IsMicrosoftWordFormat(Aspose.Words.LoadFormat format)
        {
            bool result;
            switch (format)
            {
                case Aspose.Words.LoadFormat.Doc:
                case Aspose.Words.LoadFormat.Dot:
                case Aspose.Words.LoadFormat.DocPreWord60:
                case Aspose.Words.LoadFormat.FlatOpc:
                case Aspose.Words.LoadFormat.Docx:
                case Aspose.Words.LoadFormat.Docm:
                case Aspose.Words.LoadFormat.Dotx:
                case Aspose.Words.LoadFormat.Dotm:
                case Aspose.Words.LoadFormat.WordML:
                    result = true;
                    break;
                default:
                    result = false;
                    break;
            }
            return result;
        }

        public static bool UpdatePropertiesInWordDocument(Vault vault, ObjVer objver, Document doc)
        {
            // Settings are read from a key that contains the vault's GUID, so each vault has its
            // own options; missing values keep the defaults.
            Options options = new Options();
            options.ReadFromRegistry(string.Format(@"Software\Motive\CyviRel\{0}\Server\MFServer\VaultOptions\{1}\FileMetadataSync\Word",
                "12.0.6400.37", vault.GetGUID()));

            // Field pre-processing uses the same culture as the value conversions below.
            doc.FieldOptions.PreProcessCulture = options.PreconversionCulture;

            System.Collections.DictionaryEntry dictEntry = default(System.Collections.DictionaryEntry);
            var systemCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            bool modified = false;
            try
            {
                // Switching the thread culture makes implicit conversions such as value.ToString()
                // use the configured culture; with de-DE, the double 1.5 becomes "1,5".
                System.Threading.Thread.CurrentThread.CurrentCulture = options.PreconversionCulture;
                var names = CollectCyviRelPropertiesInWordDocument(doc);
                if (names.Count > 0)
                {
                    // The raw format returns typed values, which the branches below inspect by
                    // type.
                    NamedValues props = vault.ObjectPropertyOperations.GetPropertiesForMetadataSync(objver, MFMetadataSyncFormat.MFMetadataSyncFormatRaw);

                    foreach (string propName in names)
                    {
                        object value;
                        if (props.Contains(propName))
                        {
                            object propValue = props[propName];
                            Type type = propValue.GetType();
                            // Decimals become doubles; DateTime values are marked Local without
                            // shifting their clock time.
                            if (type == typeof(decimal))
                            {
                                value = Convert.ChangeType(propValue, typeof(System.Double));
                            }
                            else if (type == typeof(DateTime))
                            {
                                value = DateTime.SpecifyKind((DateTime)propValue, DateTimeKind.Local);
                            }
                            else
                            {
                                value = propValue;
                            }
                        }
                        else
                        {
                            // A property missing from the vault object yields an empty string,
                            // which clears the stored value.
                            value = "";
                        }

                        // Only doubles, including converted decimals, are preconverted; for
                        // example 1234.5 under fr-FR becomes "1234,5".
                        if (options.PreconvertNumbers && value is double)
                        {
                            value = Convert.ToString(value, options.PreconversionCulture);
                        }

                        // A custom property takes precedence; variables are checked only when no
                        // custom property has that name.
                        var documentProperty = doc.CustomDocumentProperties[propName];
                        if (null != documentProperty && !documentProperty.Value.Equals(value))
                        {
                            documentProperty.Value = value;
                            modified = true;
                        }
                        else if (null == documentProperty)
                        {
                            dictEntry.Value = doc.Variables[propName];
                            // Only variables that already exist are updated, compared and stored
                            // as strings; a null lookup leaves the document alone.
                            if (null != dictEntry.Value && !dictEntry.Value.Equals(value.ToString()))
                            {
                                doc.Variables[propName] = value.ToString();
                                modified = true;
                            }
                        }
                    }

                }
            }
            finally
            {
                // Restored in finally so the caller's thread culture survives exceptions.
                System.Threading.Thread.CurrentThread.CurrentCulture = systemCulture;
            }

            return modified;
        }
        #endregion

        #region Document Collecting
        /// <summary>
        /// Custom property names are listed first, then variable names; a name found in both
        /// collections appears twice and is processed twice.
        /// </summary>
        private static List<string> CollectCyviRelPropertiesInWordDocument(Document doc)
        {
            var names = new List<string>();

            foreach (Aspose.Words.Properties.DocumentProperty prop in doc.CustomDocumentProperties)
            {
                if (prop.Name.StartsWith(CYVIREL_REFERENCE_PREFIX, StringComparison.InvariantCultureIgnoreCase))
                {
                    names.Add(prop.Name);
                }
            }

            foreach (System.Collections.DictionaryEntry variable in doc.Variables)
            {
                string key = variable.Key.ToString();
                if (key.StartsWith(CYVIREL_REFERENCE_PREFIX, StringComparison.InvariantCultureIgnoreCase))
                {
                    names.Add(key);
                }
            }

            return names;
        }

        #endregion
    }
}
