// Stand-in for Aspose.Cells (a licensed third-party spreadsheet library that is not served here).
// Only the members 002 calls. License never accepts a licence, as Aspose does when no licence file
// is found, so 002's licence check stays in force and nothing past it runs. No spreadsheet engine
// is rebuilt: a workbook keeps its file and has no names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Aspose.Cells
{
    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("Cannot find license '" + licenseName + "'.");
        }
    }

    public enum FileFormatType
    {
        Unknown, Excel97To2003, Excel95, Excel2000, Excel2002, Excel2003, Excel2007Xlsm, Excel2007Xlsx, Xlsb, Xltx, Xltm, Excel2010Xlsx,
    }

    public class Workbook
    {
        private readonly string fileName;

        public Workbook(string fileName)
        {
            if (!File.Exists(fileName))
                throw new FileNotFoundException("File not found.", fileName);
            this.fileName = fileName;
        }

        public WorksheetCollection Worksheets { get; } = new WorksheetCollection();
        public WorkbookSettings Settings { get; } = new WorkbookSettings();

        public void CalculateFormula() { }

        public void Save(string fileName) { File.Copy(this.fileName, fileName, true); }
    }

    public class WorkbookSettings
    {
        public int CalcStackSize { get; set; }
        public bool ReCalculateOnOpen { get; set; }
    }

    public class WorksheetCollection
    {
        public NameCollection Names { get; } = new NameCollection();
    }

    public class NameCollection : IEnumerable
    {
        private readonly List<Name> names = new List<Name>();

        public Name this[string text] { get { return names.FirstOrDefault(n => n.Text == text); } }

        public IEnumerator GetEnumerator() { return names.GetEnumerator(); }
    }

    public class Name
    {
        public string Text { get; set; }
        public string RefersTo { get; set; }
    }
}
