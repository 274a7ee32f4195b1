using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.Terminologies;

namespace CyviRel.ExternalConnectorHost.TerminologyProviderHosting
{
    /// <summary>
    /// Helper class to help with terms.
    /// </summary>
    public class TermHelper
    {
        /// <summary>
        /// Generates terms from a given term.
        /// The returned terms are unique if their
        /// MetadataCardName is unique.
        /// </summary>
        /// <param name="baseTerm">Base term to use.
        /// </param>
        /// <param name="flags">Term relation flags definition.
        /// Limit value to be used.
        /// </param>
        /// <returns></returns>
        public static List<Term> GetTerms(string baseTerm, CyviRel.Extensibility.Terminologies.TermRelationFlags flags, CyviRel.Extensibility.Terminologies.IThesaurus thesaurus)
        {
            // A null base term returns an empty list without touching the thesaurus.
            List<Term> termsOut = new List<Term>();
            if (baseTerm == null)
                return termsOut;
            // An empty base term requests the root terms.
            if (baseTerm.Length == 0)
            {
                // Root terms are returned whatever the flags are.
                termsOut.AddRange(thesaurus.RootTerms);
            }
            else if (flags != null)
            {
                // Relations are appended in a fixed order: sub, super, instance, type, attribute,
                // synonym. Terms found through several relations appear more than once. Null flags
                // with a non-empty base term give an empty list.
                if (flags.HasSubTerms)
                {
                    termsOut.AddRange(thesaurus.GetSubTerms(baseTerm));
                }
                if (flags.HasSuperTerms)
                {
                    termsOut.AddRange(thesaurus.GetSuperTerms(baseTerm));
                }
                if (flags.HasInstanceTerms)
                {
                    termsOut.AddRange(thesaurus.GetInstanceTerms(baseTerm));
                }
                if (flags.HasTypeTerms)
                {
                    termsOut.AddRange(thesaurus.GetTypeTerms(baseTerm));
                }
                if (flags.HasAttributeTerms)
                {
                    termsOut.AddRange(thesaurus.GetAttributeTerms(baseTerm));
                }
                if (flags.HasSynonymTerms)
                {
                    termsOut.AddRange(thesaurus.GetSynonymTerms(baseTerm));
                }
            }
            return termsOut;
        }
    }
}
