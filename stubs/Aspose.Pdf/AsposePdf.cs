// Stand-in for Aspose.Pdf (a licensed third-party PDF library that is not served here).
// Only the members lorvobex calls. License never accepts a licence, so lorvobex's
// licence check stays in force. Document counts the page objects of the file; no
// renderer is rebuilt: PngDevice does not rasterize.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Aspose.Pdf
{
    public class License
    {
        public bool Embedded { get; set; }

        public void SetLicense(Stream licenseStream)
        {
            throw new InvalidOperationException("The license is not valid.");
        }
    }

    public class Document
    {
        public Document(string fileName)
        {
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(fileName));
            if (!text.StartsWith("%PDF", StringComparison.Ordinal))
                throw new InvalidDataException("Incorrect file header.");
            Pages = new PageCollection();
            foreach (Match match in Regex.Matches(text, @"/Type\s*/Page(?![a-zA-Z])"))
                Pages.Add(new Page());
        }

        public PageCollection Pages { get; private set; }
    }

    public class PageCollection
    {
        private readonly List<Page> pages = new List<Page>();

        public int Count { get { return pages.Count; } }

        /// <summary>1-based, as in Aspose.</summary>
        public Page this[int index] { get { return pages[index - 1]; } }

        internal void Add(Page page) { pages.Add(page); }
    }

    public class Page
    {
        public AnnotationCollection Annotations { get; } = new AnnotationCollection();
    }

    public class AnnotationCollection
    {
        public void Delete() { }
    }
}

namespace Aspose.Pdf.Devices
{
    public class Resolution
    {
        public Resolution(int value) { X = Y = value; }

        public int X { get; private set; }
        public int Y { get; private set; }
    }

    public class PngDevice
    {
        public PngDevice(Resolution resolution) { Resolution = resolution; }

        public Resolution Resolution { get; private set; }

        public void Process(Page page, Stream output)
        {
            throw new NotSupportedException("The Aspose.Pdf stand-in does not render pages.");
        }
    }
}
