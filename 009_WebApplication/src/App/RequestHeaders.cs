using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;

namespace GARTANO
{
    /// <summary>
    /// Adds or removes a request header for the rest of the request. Under IIS's integrated pipeline Request.Headers
    /// takes the change itself; where it refuses (IIS classic mode, Mono: PlatformNotSupportedException) the change
    /// is made in the collection underneath.
    /// </summary>
    public static class RequestHeaders
    {
        private const BindingFlags Protected = BindingFlags.Instance | BindingFlags.NonPublic;

        public static void AddHeader(this NameValueCollection headers, string name, string value)
        {
            try
            {
                headers.Add(name, value);
            }
            catch (PlatformNotSupportedException)
            {
                Change(headers, "BaseAdd", name, new ArrayList { value });
            }
        }

        public static void RemoveHeader(this NameValueCollection headers, string name)
        {
            try
            {
                headers.Remove(name);
            }
            catch (PlatformNotSupportedException)
            {
                Change(headers, "BaseRemove", name);
            }
        }

        private static void Change(NameValueCollection headers, string method, params object[] arguments)
        {
            headers.AllKeys.Count();    // the headers are read in before the change
            var readOnly = typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", Protected);
            readOnly.SetValue(headers, false, null);
            try
            {
                typeof(NameObjectCollectionBase).GetMethod(method, Protected, null, arguments.Select(a => a.GetType() == typeof(ArrayList) ? typeof(object) : a.GetType()).ToArray(), null).Invoke(headers, arguments);
                typeof(NameValueCollection).GetMethod("InvalidateCachedArrays", Protected).Invoke(headers, null);
            }
            finally
            {
                readOnly.SetValue(headers, true, null);
            }
        }
    }
}
