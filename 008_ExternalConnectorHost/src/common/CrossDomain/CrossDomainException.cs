namespace CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain
{
    using CyviRelAPI;
    using System;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;

    /// <summary>
    /// Serializable with only the deserialization constructor. ExceptionBinder binds to this type
    /// when the serialized exception's own type cannot be loaded in the receiving domain.
    /// </summary>
    [Serializable]
    internal class CrossDomainException : Exception
    {
        public CrossDomainException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public static string Format(Exception ex)
        {
            return Clean(ex).ToString();
        }

        /// <summary>
        /// Returns ex unchanged unless it is a SerializationException and this thread has captured
        /// bytes. In that case it returns the exception rebuilt from those bytes.
        /// </summary>
        public static Exception Clean(Exception ex)
        {
            // A SerializationException may stand in for an exception that could not cross the AppDomain boundary.
            // In that case, restore the original exception from the data captured for this thread.
            if (ex is SerializationException == false)
                return ex;

            var data = CrossDomainExceptionStorage.Local.Get();
            if (null == data)
                return ex;

            var binder = new ExceptionBinder();
            var formatter = new BinaryFormatter(null, new StreamingContext(StreamingContextStates.CrossAppDomain));
            formatter.Binder = binder;

            using (var stream = new MemoryStream(data))
            {
                // Unknown types come back as CrossDomainException through the binder.
                var ex2 = (Exception) formatter.Deserialize(stream);
                return ex2;
            }
        }
    }
}
