/*
 * Json.NET contract resolver that leaves the User property of MSAL's AuthenticationResult out of
 * serialized output. Every other property, including those of other types, is built exactly as the
 * default resolver builds it.
 */
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Reflection;

namespace Zalmevan.Office365.Operations.Auth;

public class AuthenticationResultContractResolver : DefaultContractResolver
{
    protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
    {
        var property = base.CreateProperty(member, memberSerialization);

        if (property.DeclaringType == typeof(AuthenticationResult) &&
            property.PropertyName == "User")
        {
            property.ShouldSerialize = _ => false;
        }

        return property;
    }
}
