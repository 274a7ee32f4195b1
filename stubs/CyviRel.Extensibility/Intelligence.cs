// Stand-in for the maker's CyviRel.Extensibility SDK assembly (not shipped with these files):
// intelligence services (automatic metadata suggestions) and terminologies, written from 008's callers.
using System;
using System.Collections.Generic;
using System.IO;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Terminologies;

namespace CyviRel.Extensibility.Terminologies
{
    /// <summary>A term of a terminology.</summary>
    [Serializable]
    public class Term
    {
        public string Name { get; set; }
        public override string ToString() => Name;
    }

    /// <summary>Which relations of a term are asked for.</summary>
    [Serializable]
    public class TermRelationFlags
    {
        public bool HasSubTerms { get; set; }
        public bool HasSuperTerms { get; set; }
        public bool HasInstanceTerms { get; set; }
        public bool HasTypeTerms { get; set; }
        public bool HasAttributeTerms { get; set; }
        public bool HasSynonymTerms { get; set; }
    }

    public interface IThesaurus
    {
        IEnumerable<Term> RootTerms { get; }
        IEnumerable<Term> GetSubTerms(string term);
        IEnumerable<Term> GetSuperTerms(string term);
        IEnumerable<Term> GetInstanceTerms(string term);
        IEnumerable<Term> GetTypeTerms(string term);
        IEnumerable<Term> GetAttributeTerms(string term);
        IEnumerable<Term> GetSynonymTerms(string term);
    }

    public interface ITerminology
    {
        IThesaurus Thesaurus { get; }
    }
}

namespace CyviRel.Extensibility.IntelligenceServices
{
    /// <summary>A file given to an intelligence provider.</summary>
    public interface IFileContentSource
    {
        string Extension { get; }
        long Size { get; }
        Stream GetFileStream();
        string GetAsText(int maxLength = int.MaxValue);
    }

    [Serializable]
    public class FileContentSourceCollection : List<IFileContentSource> { }

    /// <summary>What an intelligence provider is asked to extract metadata from.</summary>
    [Serializable]
    public abstract class MetadataRequest
    {
        public abstract FileContentSourceCollection Files { get; }
        public abstract string CustomData { get; }
    }

    public enum TermMode
    {
        ByObjectType = 0,
        ByPropertyDefinition = 1,
    }

    [Serializable]
    public class MetadataSuggestion
    {
        public string Type { get; set; }
        public double Confidence { get; set; }
        public bool IsTrustedByDefault { get; set; }
    }

    [Serializable]
    public class TextValueMetadataSuggestion : MetadataSuggestion
    {
        public string DisplayValue { get; set; }
    }

    [Serializable]
    public class VaultReferenceMetadataSuggestion : MetadataSuggestion
    {
        public CyviRel.Common.Types.ObjID ObjId { get; set; }
    }

    [Serializable]
    public class MetadataResponse
    {
        public List<MetadataSuggestion> Suggestions { get; set; } = new List<MetadataSuggestion>();
    }

    /// <summary>A vault value that an instance term stands for.</summary>
    [Serializable]
    public class InstanceTermDeclaration
    {
        public string Term { get; set; }
        public int PropertyDef { get; set; }
        public string Value { get; set; }

        public CyviRelAPI.TypedValue GetValue(CyviRelAPI.Vault vault)
        {
            var value = new CyviRelAPI.TypedValue();
            value.SetValue(CyviRelAPI.MFDataType.MFDatatypeText, Value);
            return value;
        }
    }

    /// <summary>How suggestions of a term are matched to vault values.</summary>
    public class MetadataSuggestionAdvancedDeclaration : MarshalByRefObject
    {
        public List<string> IgnoredValues { get; set; } = new List<string>();
        public double MinConfidence { get; set; } = 0.1;
        public double MinConfidenceForNewValues { get; set; } = 0.5;
        public int MinLength { get; set; } = 2;
        public bool AllowTextBasedMatchingAsFallback { get; set; } = true;
        public bool AllowNewValuesByTextBasedMatchingAsFallback { get; set; }
        public bool AllowNewValuesByTextBasedMatchingWithoutPremappedValues { get; set; }
        public int PartialMatchIgnoreThreshold { get; set; } = 10;
        public double StartsWithPenalty { get; set; } = 0.9;
        public bool PenaltyOnExtraCharacters { get; set; } = true;
        public double ExtraWordPenalty { get; set; } = 0.8;
    }

    [Serializable]
    public class MetadataSuggestionDeclaration
    {
        public TermMode Mode { get; set; }
        public int? TypeId { get; set; }
        public int? PropertyDefId { get; set; }
        public string Term { get; set; }
        public List<InstanceTermDeclaration> InstanceTerms { get; set; }
        public MetadataSuggestionAdvancedDeclaration AdvancedSettings { get; set; } = new MetadataSuggestionAdvancedDeclaration();
    }

    [Serializable]
    public class IntelligenceServiceDeclaration
    {
        public bool Enabled { get; set; }
        public List<MetadataSuggestionDeclaration> Suggestions { get; set; } = new List<MetadataSuggestionDeclaration>();
        public int? DiagnosticsOutputPropertyDefId { get; set; }
        public uint TimeoutInSeconds { get; set; } = 30;
        public uint MaxNumberOfSuggestionsPerTerm { get; set; } = 10;
    }

    public interface IIntelligenceProvider
    {
        string Name { get; }
        IntelligenceServiceDeclaration Declaration { get; }
        MetadataResponse ExtractMetadata(IOperationContext operationContext, MetadataRequest request);
    }

    /// <summary>A service that creates intelligence providers, one per configured instance.</summary>
    public interface IIntelligenceService : IService
    {
        IEnumerable<string> GetConfiguredInstances();
        bool IsProviderEnabled(IOperationContext operationContext, string providerName);
        IIntelligenceProvider CreateProvider(IOperationContext operationContext, string providerName);
        ITerminology GetTerminology(IOperationContext operationContext, string providerName);
    }
}
