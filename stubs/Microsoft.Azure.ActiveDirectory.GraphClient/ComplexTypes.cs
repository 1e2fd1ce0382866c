// Stand-in for the value types of Microsoft.Azure.ActiveDirectory.GraphClient (Azure AD Graph client
// library, not served): RequiredResourceAccess, ResourceAccess, KeyCredential, PasswordCredential,
// PasswordProfile, AssignedLicense, AlternativeSecurityId. Only the members the product calls.
using System;
using System.Collections.Generic;

namespace Microsoft.Azure.ActiveDirectory.GraphClient
{
    public class RequiredResourceAccess
    {
        public IList<ResourceAccess> ResourceAccess { get; set; } = new List<ResourceAccess>();
        public string ResourceAppId { get; set; }
    }

    public class ResourceAccess
    {
        public Guid Id { get; set; }
        public string Type { get; set; }
    }

    public class KeyCredential
    {
        public byte[] CustomKeyIdentifier { get; set; }
        public DateTime? EndDate { get; set; }
        public Guid? KeyId { get; set; }
        public DateTime? StartDate { get; set; }
        public string Type { get; set; }
        public string Usage { get; set; }
        public byte[] Value { get; set; }
    }

    public class PasswordCredential
    {
        public DateTime? EndDate { get; set; }
        public Guid? KeyId { get; set; }
        public DateTime? StartDate { get; set; }
        public string Value { get; set; }
    }

    public class PasswordProfile
    {
        public bool? ForceChangePasswordNextLogin { get; set; }
        public string Password { get; set; }
    }

    public class AssignedLicense
    {
        public IList<Guid> DisabledPlans { get; set; } = new List<Guid>();
        public Guid? SkuId { get; set; }
    }

    public class AlternativeSecurityId
    {
    }
}
