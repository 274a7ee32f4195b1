/*
 * Copies vault property values into workbook-level defined names whose text starts with CyviRel_,
 * then saves a recalculated copy of the workbook through Aspose.Cells. UpdateDocumentMetadata
 * loads the source file and hands it to UpdatePropertiesInExcelWorkbook, which gathers matching
 * names with CollectCyviRelPropertiesInExcelWorkbook and rewrites their RefersTo. Only when at
 * least one name changed are formulas recalculated and the destination file written. The static
 * constructor applies the Aspose license before any workbook is opened.
 */
using System;
using System.Collections.Generic;
using Aspose.Cells;
using CyviRel.Common;
using CyviRel.FileMetadataSync.FileFormats;
using CyviRelAPI;
using System.Runtime.InteropServices;


namespace CyviRel.FileMetadataSync.FileFormats
{
    public class Excel : IFileUpdater
    {
        /// <summary>
        /// A static constructor runs once, before the class is first used, so the license is set
        /// before any Workbook is created here.
        /// </summary>
        static Excel()
        {
            License license = new License();
            license.SetLicense("Aspose.Total.lic");
        }

        #region IFileUpdater implementation

        bool IFileUpdater.UpdateDocumentMetadata(Vault vault, ObjVer objver, string srcFile, string dstFile)
        {
            var workbook = new Workbook(srcFile);
            
            // When nothing changed, false is returned and dstFile is never written, so callers
            // must not expect the output file to exist in that case.
            bool modified = UpdatePropertiesInExcelWorkbook(vault, objver, workbook);

            if (modified)
            {
                // The default of 30 is used unless the registry holds CalculationStackSize;
                // long.Parse throws if that value is not numeric text.
                long calculationStackSize = 30;
                var regVal = RegistryHelper.ReadRegValue(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.KEY_READ,
                    @"Software\Motive\CyviRel\12.0.6400.37\Server\MFServer\PDFConverter\Excel", "CalculationStackSize");
                if (null != regVal)
                {
                    calculationStackSize = long.Parse(regVal.GetValue().ToString());
                }

                // Zero, negative and too-large values are ignored and the workbook keeps its own
                // setting; for example 5000000000 exceeds int.MaxValue and is skipped, so the cast
                // below cannot overflow.
                if (calculationStackSize > 0 && calculationStackSize <= int.MaxValue)
                {
                    workbook.Settings.CalcStackSize = (int)calculationStackSize;
                }

                // Recalculating after the names change makes dependent formulas store the new
                // results; disabling ReCalculateOnOpen keeps those stored results when the file is
                // opened.
                workbook.CalculateFormula();
                workbook.Settings.ReCalculateOnOpen = false;
                workbook.Save(dstFile);
            }

            return modified;
        }

        IEnumerable<string> IFileUpdater.GetSupportedExtensions()
        {
            // FileMetadataUpdater maps each of these seven extensions to this instance.
            return new string[] {".xls", ".xlt", ".xlsx", ".xlsm", ".xlsb", ".xltx", ".xltm"};
        }

        #endregion

        #region CyviRel-Specific Excel Implementation

        private const string CYVIREL_REFERENCE_PREFIX = "CyviRel_";

        /// <summary>
        /// Returns true if any name's RefersTo was changed. Vault properties are fetched only when
        /// at least one matching name exists, so workbooks without such names cause no vault call.
        /// </summary>
        public static bool UpdatePropertiesInExcelWorkbook(Vault vault, ObjVer objver, Workbook workbook)
        {
            NamedValues props = null;
            bool modified = false;
            try
            {
                var names = CollectCyviRelPropertiesInExcelWorkbook(workbook);
                if (names.Count > 0)
                {
                    props = vault.ObjectPropertyOperations.GetPropertiesForMetadataSync(objver, MFMetadataSyncFormat.MFMetadataSyncFormatSpecialNames);

                    foreach (string propName in names)
                    {
                        Name targetField = workbook.Worksheets.Names[propName];
                        if (targetField != null)
                        {
                            // Names with no matching property get the fixed formula "=#NAME?".
                            // Because values are compared with the current RefersTo, a second sync
                            // with unchanged properties returns false.
                            string value = "=#NAME?";
                            if (props.Contains(propName))
                            {
                                value = props[propName].ToString();
                            }

                            if (value != targetField.RefersTo)
                            {
                                targetField.RefersTo = value;
                                modified = true;
                            }
                        }
                    }
                }
                return modified;
            }
            finally
            {
                // props is a COM object, released in the finally block even when a lookup throws;
                // it stays null when no names matched.
                if (null != props)
                    Marshal.ReleaseComObject(props);
            }
        }

        /// <summary>
        /// Returns true for the eleven listed Aspose.Cells formats and false for any other.
        /// </summary>
        public static bool IsMicrosoftExcelFormat(Aspose.Cells.FileFormatType format)
        {
            bool result;
            switch (format)
            {
                case Aspose.Cells.FileFormatType.Excel97To2003:
                case Aspose.Cells.FileFormatType.Excel95:
                case Aspose.Cells.FileFormatType.Excel2000:
                case Aspose.Cells.FileFormatType.Excel2002:
                case Aspose.Cells.FileFormatType.Excel2003:
                case Aspose.Cells.FileFormatType.Excel2007Xlsm:
                case Aspose.Cells.FileFormatType.Excel2007Xlsx:
                case Aspose.Cells.FileFormatType.Xlsb:
                case Aspose.Cells.FileFormatType.Xltx:
                case Aspose.Cells.FileFormatType.Xltm:
                case Aspose.Cells.FileFormatType.Excel2010Xlsx:
                    result = true;
                    break;
                default:
                    result = false;
                    break;
            }
            return result;
        }
        #endregion

        #region Document Collecting

        /// <summary>
        /// The prefix match ignores case, so "cyvirel_Title" is also collected; names come back in
        /// the collection's order.
        /// </summary>
        private static List<string> CollectCyviRelPropertiesInExcelWorkbook(Workbook workbook)
        {
            var names = new List<string>();
            foreach (Name field in workbook.Worksheets.Names)
            {
                if (field.Text.StartsWith(CYVIREL_REFERENCE_PREFIX, StringComparison.InvariantCultureIgnoreCase))
                {
                    names.Add(field.Text);
                }
            }
            return names;
        }

        #endregion
    }
}
