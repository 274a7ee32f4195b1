/*
 * Exercises the intelligence service host and its result mapper against a logged-in vault. The
 * first test starts the host with the vault's applications and passes three text files to
 * GetAutomaticMetadataForFiles. It checks that raw suggestions become property values with
 * case-insensitive duplicates removed, plus a diagnostics entry on property 1025. It then stops
 * everything in reverse order of start-up. The other two tests build an
 * IntelligenceServiceResultMapper directly from suggestion declarations and map single suggestions
 * by data type, lookup match quality, existing values and foreign references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.Common.Types;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.ExternalConnectorHost.IntelligenceServiceHosting;
using CyviRel.VaultServer;
using Xunit;

namespace CyviRel.Tests
{
    public class IntelligenceServiceTests
    {
        /// <summary>
        /// Used only to fetch the remote domain that the application's services are wrapped with
        /// before the intelligence host gets them.
        /// </summary>
        static readonly Guid SuggestionsApplication = new Guid("B7D24E91-5C3A-4F08-A6E2-9D14C07F3B55");

        /// <summary>
        /// Behind the intelligent metadata layer licence check: the host loads the vault's applications, and the test
        /// creates and starts the intelligence service host as UpdateServiceHostInitializationStatus does once the
        /// licence is valid, with the wrapped services of the metadata-suggestion application.
        /// </summary>
        static (ApplicationHost host, ConnectorHostServer server, IntelligenceServiceHost intelligence) StartIntelligenceServiceHost()
        {
            // Start needs the vault and the services from this login, and InitializeApplications
            // must run before the domain and application lookups below can find anything.
            var server = new ConnectorHostServer(ConnectorHostServer.LogIn("Sample Vault", "admin", "admin"));
            var host = new ApplicationHost();
            host.Start(server.Vault, server.SystemUsers, server.DataAccess, server.NativeConverter);
            host.InitializeApplications(server.GetVaultApplications(), server.Vault);
            var domain = host.GetRemoteDomainByApplicationGuid(SuggestionsApplication);
            // Single throws unless exactly one loaded application exposes an IIntelligenceService.
            var application = host.Applications.Single(a => a.Value.Services.OfType<IIntelligenceService>().Any());
            var intelligence = new IntelligenceServiceHost(host);
            // Each service is wrapped with the domain found above, so the intelligence host
            // reaches the services through RemoteHandle rather than calling them directly.
            intelligence.Start(server.Vault, server.DataAccess, host, new CyviRel.ExternalConnectorHost.ServerAccess(server.DataAccess, host, null),
                application.Value.Services.Select(s => RemoteHandle.Wrap(s, domain)));
            return (host, server, intelligence);
        }

        static string TextFile(string folder, string name, string text)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void AutomaticMetadataForFilesIsMappedToPropertyValuesWithoutDuplicates()
        {
            // A folder named by a new Guid keeps runs from seeing each other's files; the test
            // deletes it when it finishes.
            string folder = Path.Combine(Path.GetTempPath(), "cyvirel-suggestions-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The first two files share the customer and, apart from case and leading whitespace,
            // the title line, so their suggestions collapse. The third file differs in every term.
            var files = new List<string>
            {
                TextFile(folder, "invoice.txt", "Invoice 1001\nCustomer: ACME Corporation\nAmount due: 1300.75\n"),
                TextFile(folder, "reminder.txt", "\n  invoice 1001\nReminder: ACME Corporation has not paid this invoice yet.\n"),
                TextFile(folder, "contract.txt", "Service contract\nbetween Globex \"West\" and the vault's owner\n"),
            };
            var (host, server, intelligence) = StartIntelligenceServiceHost();
            var user = new CallInformation { UserID = 1 };
            var request = new AutomaticMetadataRequest { ObjectType = 0 };

            var all = intelligence.GetAutomaticMetadataForFiles(server.Vault, user, request, new CyviRelAPI.PropertyValues(), files).PropertyValueSuggestions;
            // Property 1025 carries the diagnostics text; it is set aside here and checked on its
            // own below.
            var result = all.Where(s => s.PropertyDef != 1025).ToList();

            // Nine raw suggestions (a title, a class and a customer per file) give six values: what two files share, in any case, once.
            var values = result.Select(s => (s.PropertyDef, s.Value.DataType, s.DisplayValue.ToLowerInvariant(), s.Quality)).OrderBy(v => v.Item3).ToList();
            Assert.Equal(new[]
            {
                (1023, DataType.Lookup, "acme corporation", 1f),
                (100, DataType.Lookup, "contract", 0.8f),
                (1023, DataType.Lookup, "globex \"west\"", 1f),
                (100, DataType.Lookup, "invoice", 0.8f),
                (0, DataType.Text, "invoice 1001", 0.9f),
                (0, DataType.Text, "service contract", 0.9f),
            }, values);
            // The customer shared by the first two files resolves to item 1 of value list 100. The
            // IDs are compared with ObjID.EqualityComparer rather than default equality.
            Assert.Equal(new ObjID { Type = 100, ID = 1 }, result.Single(s => s.PropertyDef == 1023 && s.DisplayValue.StartsWith("ACME")).Value.Value.Lookup.ObjID, ObjID.EqualityComparer);
            // The diagnostics property lists each raw suggestion and what it mapped to, before duplicates are removed.
            var diagnostics = all.Single(s => s.PropertyDef == 1025);
            Assert.Equal((DataType.MultiLineText, 1f), (diagnostics.Value.DataType, diagnostics.Quality));
            // Splitting on the arrow gives one more piece than there are arrows, so subtracting
            // one counts the mapped raw suggestions: nine, one per file and term.
            Assert.Equal(9, diagnostics.Value.Value.Text.Split(new[] { " --> " }, StringSplitOptions.None).Length - 1);
            // The raw class text is lower case, while the mapped side shows the list item's own
            // name, so the diagnostics record both sides of the mapping.
            Assert.Contains("Class: invoice (0.80)\n --> Class: Invoice (0.80)\n", diagnostics.Value.Value.Text);
            // A customer can arrive as a reference to list 100, item 2, rather than as text; the
            // diagnostics show the reference and the item name it resolved to.
            Assert.Contains("Customer: Type: 100, Id: 2 (1.00)\n --> Customer: Globex \"West\" (1.00)\n", diagnostics.Value.Value.Text);

            // HasActiveServices answers through an out parameter; it is true here because the
            // wrapped service was started above.
            intelligence.HasActiveServices(out bool active);
            Assert.True(active);
            var context = new OperationContext { TransactionVault = server.Vault };
            // The root terms of the Suggestions source are just Document. Its sub-terms, asked for
            // with HasSubTerms set, are the three terms the service suggests, in this order.
            Assert.Equal("Document", string.Join(",", intelligence.GetSupportedTerms(context, "Suggestions", "", new TermRelationFlags())));
            Assert.Equal("Title,Class,Customer", string.Join(",", intelligence.GetSupportedTerms(context, "Suggestions", "Document", new TermRelationFlags { HasSubTerms = true })));

            // A file without text: no suggestion but the (empty) diagnostics.
            var none = intelligence.GetAutomaticMetadataForFiles(server.Vault, user, request, new CyviRelAPI.PropertyValues(), new List<string> { TextFile(folder, "blank.txt", " \n") });
            // Assert.Single both checks that exactly one suggestion came back and returns it for
            // the next check.
            var empty = Assert.Single(none.PropertyValueSuggestions);
            Assert.Equal((1025, ""), (empty.PropertyDef, empty.Value.Value.Text));

            // The data access layer collected no reports during any of the calls above.
            Assert.Empty(server.DataAccess.Reports);
            // Teardown runs in the reverse order of start-up: first the intelligence host, then
            // the applications, then the application host, and the temp folder last.
            intelligence.Stop(server.Vault);
            host.UninitializeApplications(server.Vault);
            host.Stop();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Populate resolves the declared terms against the vault's data access before the mapper
        /// is built from the processed declaration, the same input the host maps with.
        /// </summary>
        static IntelligenceServiceResultMapper Mapper(ServerVaultDataAccess dataAccess, params MetadataSuggestionDeclaration[] terms)
        {
            var declaration = new IntelligenceServiceProcessedDeclaration();
            declaration.Populate(dataAccess, new IntelligenceServiceDeclaration { Enabled = true, Suggestions = terms.ToList() }, null);
            return new IntelligenceServiceResultMapper(declaration);
        }

        /// <summary>
        /// Confidence defaults to 1, so a suggestion built without one maps at full quality unless
        /// a lookup match penalizes it.
        /// </summary>
        static MetadataSuggestion Text(string term, string value, double confidence = 1)
            => new TextValueMetadataSuggestion { Type = term, DisplayValue = value, Confidence = confidence };

        [Fact]
        public void SuggestionsMapByTheDataTypeOfTheProperty()
        {
            var server = new ConnectorHostServer(ConnectorHostServer.LogIn("Sample Vault", "admin", "admin"));
            // The three terms cover a text property, a value list reached by object type, and a
            // property whose data type the mapper refuses.
            var mapper = Mapper(server.DataAccess,
                new MetadataSuggestionDeclaration { Term = "Title", Mode = TermMode.ByPropertyDefinition, PropertyDefId = 0 },
                new MetadataSuggestionDeclaration { Term = "Customer", Mode = TermMode.ByObjectType, TypeId = 100 },
                new MetadataSuggestionDeclaration { Term = "Amount", Mode = TermMode.ByPropertyDefinition, PropertyDefId = 1020 });
            var user = new CallInformation { UserID = 1 };
            // Map asserts that each suggestion gives exactly one property value; no existing
            // values are passed.
            PropertyValueSuggestion Map(MetadataSuggestion suggestion) => Assert.Single(mapper.MapToPropertyValueSuggestions(server.DataAccess, user, suggestion, 0, null));

            var text = Map(Text("Title", "Invoice 1001", 0.7));
            // Text suggested for a text property keeps its value, and its confidence of 0.7
            // becomes the quality.
            Assert.Equal((0, DataType.Text, "Invoice 1001", 0.7f), (text.PropertyDef, text.Value.DataType, text.Value.Value.Text, text.Quality));
            // A term by value list reaches the lookup properties based on it; text is matched to the list's items.
            var lookup = Map(Text("Customer", "acme corporation"));
            Assert.Equal((1023, DataType.Lookup, 1, "ACME Corporation"), (lookup.PropertyDef, lookup.Value.DataType, lookup.Value.Value.Lookup.ObjID.ID, lookup.DisplayValue));
            // A reference to a value list item suggested for a text property gives the item's name.
            var reference = Map(new VaultReferenceMetadataSuggestion { Type = "Title", ObjId = new ObjID { Type = 100, ID = 2 }, Confidence = 0.6 });
            // Item 2 of list 100 is written into the text property as its name.
            Assert.Equal((DataType.Text, "Globex \"West\""), (reference.Value.DataType, reference.Value.Value.Text));
            // Only text and lookups are mapped.
            var unsupported = Assert.Throws<NotImplementedException>(() => mapper.MapToPropertyValueSuggestions(server.DataAccess, user, Text("Amount", "1300.75"), 0, null));
            Assert.Equal("The data type is not supported.", unsupported.Message);
        }

        [Fact]
        public void LookupSuggestionsArePenalizedForPartialMatchesAndLeaveOutExistingAndForeignValues()
        {
            var server = new ConnectorHostServer(ConnectorHostServer.LogIn("Sample Vault", "admin", "admin"));
            // Here the term names property 1023 directly rather than reaching it through its value
            // list.
            var mapper = Mapper(server.DataAccess, new MetadataSuggestionDeclaration { Term = "Customer", Mode = TermMode.ByPropertyDefinition, PropertyDefId = 1023 });
            var user = new CallInformation { UserID = 1 };
            // existing stands for the values the object already has; null means it has none.
            List<PropertyValueSuggestion> Map(MetadataSuggestion suggestion, PropertyValueCollection existing = null)
                => mapper.MapToPropertyValueSuggestions(server.DataAccess, user, suggestion, 0, existing);

            // One extra word in the item: x0.8; not at its start: x0.9; extra characters in the word: e^(-0.32 per character).
            Assert.Equal(0.8f, Assert.Single(Map(Text("Customer", "ACME"))).Quality, 3);
            // The suggestion is the second word of that item: an extra word and a match that is
            // not at the start give 0.8 × 0.9 = 0.72.
            Assert.Equal(0.72f, Assert.Single(Map(Text("Customer", "Corporation"))).Quality, 3);
            // The suggestion is a four-letter prefix of an eleven-letter word, so seven extra
            // characters give about 0.72 × e^(-2.24) ≈ 0.08, and nothing is returned.
            Assert.Empty(Map(Text("Customer", "Corp")));
            // No item matches, and no new item may be suggested (the value list is no object type).
            Assert.Empty(Map(Text("Customer", "Initech")));
            // The object already has the value.
            var existing = new PropertyValueCollection { new PropertyValue(1023, new TypedValue(DataType.Lookup, new Lookup { ObjID = new ObjID { Type = 100, ID = 1 } })) };
            // The item the object already holds (list 100, item 1) is not suggested again, while a
            // different item of the same list still is.
            Assert.Empty(Map(Text("Customer", "ACME Corporation"), existing));
            Assert.Single(Map(Text("Customer", "Globex"), existing));
            // A reference into another value list is reported (to the event log) and gives nothing.
            Assert.Empty(Map(new VaultReferenceMetadataSuggestion { Type = "Customer", ObjId = new ObjID { Type = 1, ID = 1 }, Confidence = 1 }));
        }
    }
}
