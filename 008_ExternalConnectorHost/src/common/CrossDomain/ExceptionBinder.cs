namespace CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Binds serialized exception types in this assembly for serialization between AppDomains.
    /// </summary>
    public class ExceptionBinder
        : SerializationBinder
    {
        /// <inheritdoc />
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Falls back to CrossDomainException for types that cannot be loaded here, so
            // deserialization yields an exception instead of failing on an unknown type.
            return Type.GetType($"{typeName}, {assemblyName}", false) ?? typeof(CrossDomainException);
        }
    }
}
