/*
 * Bundles a reflected method, a constructor and an optional vault GUID, stored exactly as passed
 * in; the setters are protected, so only subclasses can change them afterwards.
 */
using CyviRel.Web.Service.Utils;
using System;
using System.Web;
using System.Reflection;

namespace CyviRel.Web.Service
{
    public class RestActionInfo
    {
        public RestActionInfo(MethodInfo method, ConstructorInfo constructor, Guid? vault)
        {
            Method = method;
            TypeConstructor = constructor;
            Vault = vault;
        }

        public ConstructorInfo TypeConstructor { get; protected set; }
        public MethodInfo Method { get; protected set; }
        public Guid? Vault { get; protected set; }
    }
}
