// Stand-in for Aspose.Words (a licensed third-party word-processing library that is not served here).
// Only the members 002 calls. License never accepts a licence, as Aspose does when no licence file
// is found, so 002's licence check stays in force and nothing past it runs. No document engine is
// rebuilt: a document keeps its file and has no properties or variables.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Aspose.Words.Fields;
using Aspose.Words.Properties;

namespace Aspose.Words
{
    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("Cannot find license '" + licenseName + "'.");
        }
    }

    public enum LoadFormat
    {
        Doc, Dot, DocPreWord60, Docx, Docm, Dotx, Dotm, FlatOpc, WordML,
    }

    public static class FileFormatUtil
    {
        public static string LoadFormatToExtension(LoadFormat format)
        {
            switch (format)
            {
                case LoadFormat.DocPreWord60: return ".doc";
                case LoadFormat.FlatOpc: return ".xml";
                case LoadFormat.WordML: return ".xml";
                default: return "." + format.ToString().ToLowerInvariant();
            }
        }
    }

    public class Document
    {
        private readonly string fileName;

        public Document(string fileName)
        {
            if (!File.Exists(fileName))
                throw new FileNotFoundException("File not found.", fileName);
            this.fileName = fileName;
        }

        public CustomDocumentProperties CustomDocumentProperties { get; } = new CustomDocumentProperties();
        public VariableCollection Variables { get; } = new VariableCollection();
        public FieldOptions FieldOptions { get; } = new FieldOptions();

        public void UpdateFields() { }

        public void Save(string fileName) { File.Copy(this.fileName, fileName, true); }
    }

    public class VariableCollection : IEnumerable
    {
        private readonly SortedList<string, string> variables = new SortedList<string, string>();

        public string this[string name]
        {
            get { return variables.TryGetValue(name, out string value) ? value : null; }
            set { variables[name] = value; }
        }

        public IEnumerator GetEnumerator()
        {
            return variables.Select(v => new DictionaryEntry(v.Key, v.Value)).GetEnumerator();
        }
    }
}

namespace Aspose.Words.Fields
{
    public class FieldOptions
    {
        public CultureInfo PreProcessCulture { get; set; }
    }
}

namespace Aspose.Words.Properties
{
    public class CustomDocumentProperties : IEnumerable
    {
        private readonly List<DocumentProperty> properties = new List<DocumentProperty>();

        public DocumentProperty this[string name] { get { return properties.FirstOrDefault(p => p.Name == name); } }

        public IEnumerator GetEnumerator() { return properties.GetEnumerator(); }
    }

    public class DocumentProperty
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }
}
