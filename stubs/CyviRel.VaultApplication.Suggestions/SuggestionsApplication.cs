// Stand-in for a third-party vault application (not shipped with these files): a metadata-suggestion service of
// the intelligent metadata layer. Its one provider, "Suggestions", reads the text of each file it is given and
// suggests a title (the file's first line with text; property "Name or title"), classes (items of the value list
// "Classes" named by a word of the text; property "Class") and customers (items of the value list "Customers"
// whose names occur in the text, as vault references), and asks for diagnostics in property 1025. Its terms are
// those of thesaurus.txt beside this assembly. The external connector host loads it into its own AppDomain.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using CyviRelAPI;

namespace CyviRel.VaultApplication.Suggestions
{
    public class SuggestionsApplication : MarshalByRefObject, IApplication
    {
        private SuggestionService service;

        public IEnumerable<IService> Services => this.service == null ? null : new List<IService> { this.service };

        public void Initialize(IOperationContext operationContext, IApplicationContext applicationContext)
            => this.service = new SuggestionService(applicationContext.Name);

        public void Reinitialize(IOperationContext operationContext, IApplicationContext applicationContext)
            => Initialize(operationContext, applicationContext);

        public void Uninitialize(IOperationContext operationContext, IApplicationContext applicationContext)
            => this.service = null;

        public override object InitializeLifetimeService() => null;
    }

    /// <summary>The intelligence service: one configured, enabled provider instance.</summary>
    public class SuggestionService : MarshalByRefObject, IIntelligenceService
    {
        public const string ProviderName = "Suggestions";

        public SuggestionService(string applicationName) { this.Name = applicationName; }

        public Guid Guid { get; } = new Guid("E2A94C17-3B6D-4E58-91F0-7C2D5A8B6E03");

        public string Name { get; }

        public IEnumerable<string> GetConfiguredInstances() => new List<string> { ProviderName };

        public bool IsProviderEnabled(IOperationContext operationContext, string providerName) => providerName == ProviderName;

        public IIntelligenceProvider CreateProvider(IOperationContext operationContext, string providerName)
            => providerName == ProviderName ? new SuggestionProvider() : throw new ArgumentException("No provider " + providerName + ".");

        public ITerminology GetTerminology(IOperationContext operationContext, string providerName)
            => providerName == ProviderName
                ? new SuggestionThesaurus(Path.Combine(Path.GetDirectoryName(typeof(SuggestionService).Assembly.Location), "thesaurus.txt"))
                : null;

        public override object InitializeLifetimeService() => null;
    }

    public class SuggestionProvider : MarshalByRefObject, IIntelligenceProvider
    {
        public const string TitleTerm = "Title", ClassTerm = "Class", CustomerTerm = "Customer";
        private const int ClassesValueList = 1, CustomersValueList = 100;

        public string Name => SuggestionService.ProviderName;

        public IntelligenceServiceDeclaration Declaration { get; } = new IntelligenceServiceDeclaration
        {
            Enabled = true,
            DiagnosticsOutputPropertyDefId = 1025,
            Suggestions = new List<MetadataSuggestionDeclaration>
            {
                new MetadataSuggestionDeclaration { Term = TitleTerm, Mode = TermMode.ByPropertyDefinition, PropertyDefId = 0 },
                new MetadataSuggestionDeclaration { Term = ClassTerm, Mode = TermMode.ByPropertyDefinition, PropertyDefId = 100 },
                new MetadataSuggestionDeclaration { Term = CustomerTerm, Mode = TermMode.ByObjectType, TypeId = CustomersValueList },
            },
        };

        public MetadataResponse ExtractMetadata(IOperationContext operationContext, MetadataRequest request)
        {
            var items = operationContext.TransactionVault.ValueListItemOperations;
            var classes = items.GetValueListItems(ClassesValueList).Cast<ValueListItem>().ToList();
            var customers = items.GetValueListItems(CustomersValueList).Cast<ValueListItem>().ToList();
            var response = new MetadataResponse();
            foreach (var file in request.Files)
            {
                string text = file.GetAsText() ?? "";
                string title = text.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0);
                if (title != null)
                    response.Suggestions.Add(new TextValueMetadataSuggestion { Type = TitleTerm, DisplayValue = title, Confidence = 0.9 });
                foreach (var item in classes)
                {
                    var word = Find(text, item.Name);
                    if (word.Success)
                        response.Suggestions.Add(new TextValueMetadataSuggestion { Type = ClassTerm, DisplayValue = word.Value, Confidence = 0.8 });
                }
                foreach (var item in customers.Where(item => Find(text, item.Name).Success))
                {
                    response.Suggestions.Add(new VaultReferenceMetadataSuggestion
                    {
                        Type = CustomerTerm,
                        ObjId = new CyviRel.Common.Types.ObjID { Type = CustomersValueList, ID = item.ID },
                        Confidence = 1.0,
                    });
                }
            }
            return response;
        }

        /// <summary>The name as whole words of the text, in any case.</summary>
        private static Match Find(string text, string name)
            => Regex.Match(text, @"(?<!\w)" + Regex.Escape(name) + @"(?!\w)", RegexOptions.IgnoreCase);

        public override object InitializeLifetimeService() => null;
    }

    /// <summary>The provider's terminology, read from the thesaurus file: sub terms ("TERM: A, B") and synonyms ("TERM = A, B").</summary>
    public class SuggestionThesaurus : MarshalByRefObject, ITerminology, IThesaurus
    {
        private readonly List<KeyValuePair<string, string>> subTerms = new List<KeyValuePair<string, string>>();
        private readonly List<KeyValuePair<string, string>> synonyms = new List<KeyValuePair<string, string>>();

        public SuggestionThesaurus(string path)
        {
            foreach (string line in File.ReadAllLines(path).Where(l => !l.TrimStart().StartsWith("#")))
            {
                int colon = line.IndexOf(':'), equals = line.IndexOf('=');
                int at = colon >= 0 ? colon : equals;
                if (at < 0)
                    continue;
                var relation = colon >= 0 ? this.subTerms : this.synonyms;
                foreach (string other in line.Substring(at + 1).Split(','))
                    relation.Add(new KeyValuePair<string, string>(line.Substring(0, at).Trim(), other.Trim()));
            }
        }

        public IThesaurus Thesaurus => this;

        /// <summary>The terms that are sub terms of none.</summary>
        public IEnumerable<Term> RootTerms
            => Terms(this.subTerms.Select(p => p.Key).Where(term => !this.subTerms.Any(p => Same(p.Value, term))));

        public IEnumerable<Term> GetSubTerms(string term) => Terms(this.subTerms.Where(p => Same(p.Key, term)).Select(p => p.Value));

        public IEnumerable<Term> GetSuperTerms(string term) => Terms(this.subTerms.Where(p => Same(p.Value, term)).Select(p => p.Key));

        public IEnumerable<Term> GetSynonymTerms(string term)
            => Terms(this.synonyms.Where(p => Same(p.Key, term)).Select(p => p.Value).Concat(this.synonyms.Where(p => Same(p.Value, term)).Select(p => p.Key)));

        // The thesaurus holds no instance, type or attribute relations.
        public IEnumerable<Term> GetInstanceTerms(string term) => new List<Term>();

        public IEnumerable<Term> GetTypeTerms(string term) => new List<Term>();

        public IEnumerable<Term> GetAttributeTerms(string term) => new List<Term>();

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static List<Term> Terms(IEnumerable<string> names)
            => names.Distinct(StringComparer.OrdinalIgnoreCase).Select(name => new Term { Name = name }).ToList();

        public override object InitializeLifetimeService() => null;
    }
}
