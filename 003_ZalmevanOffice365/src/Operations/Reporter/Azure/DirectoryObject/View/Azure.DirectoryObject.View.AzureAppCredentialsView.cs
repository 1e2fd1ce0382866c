/*
 * Holds one row of an application-credential report view: each credential of an app, together with
 * the app's details, its expiry state and day counts. Rows are identified by tenant, app object,
 * key and credential type, and both Equals and GetHashCode use these four values. GetTableName
 * returns the view name kept in a static field of the mapping class.
 */
using Zalmevan.Common;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.View
{
	public class AzureAppCredentialsView
	{
		public virtual int tenantId { set; get; }
		public virtual Guid appObjectId { set; get; }
		public virtual Guid keyId { set; get; }
		public virtual int credentialType { set; get; }
		public virtual DateTime startDateTime { set; get; }
		public virtual DateTime endDateTime { set; get; }
		public virtual string displayName { set; get; }
		public virtual string customKeyIdentifier { set; get; }
		public virtual string certificateType { set; get; }
		public virtual string usage { set; get; }
		public virtual string hint { set; get; }
		public virtual string secretText { set; get; }
		public virtual bool isExpired { set; get; }
		public virtual string appId { set; get; }
		public virtual string appName { set; get; }
		public virtual string appDescription { set; get; }
		public virtual bool availableToOtherTenants { set; get; }
		public virtual int supportedAccountTypeCode { set; get; }
		public virtual DateTime appCreatedDateTime { set; get; }
		public virtual string applicationTemplateId { set; get; }
		public virtual string homePageUrl { set; get; }
		public virtual string logoutUrl { set; get; }
		public virtual string marketingUrl { set; get; }
		public virtual string privacyStatementUrl { set; get; }
		public virtual string supportUrl { set; get; }
		public virtual string termsOfServiceUrl { set; get; }
		public virtual string replyUrls { set; get; }
		public virtual string notes { set; get; }
		public virtual string publisherDomain { set; get; }
		public virtual string tags { set; get; }
		public virtual string tokenEncryptionKeyId { set; get; }
		public virtual int objectType { set; get; }
		public virtual int expiredDays { set; get; }
		public virtual int expiringDays { set; get; }
		public virtual int servicePrinicpalClassification { set; get; }

		/// <summary>
		/// Two rows are equal when tenantId, appObjectId, keyId and credentialType all match. A
		/// null argument makes each lifted comparison false, so the result is false.
		/// </summary>
		public override bool Equals(object obj)
		{
			var t = (AzureAppCredentialsView)obj;
			return t?.appObjectId == this.appObjectId && t?.tenantId == this.tenantId && t?.keyId == this.keyId && t?.credentialType == this.credentialType;
		}
		/// <summary>
		/// Hashes the same four keys joined with '|'. For example, tenant 7 with credential type 1
		/// gives a string that starts with '7|' and ends with '|1', so equal rows always hash
		/// alike.
		/// </summary>
		public override int GetHashCode()
		{
			return string.Join("|", new List<object>() { this.tenantId, this.appObjectId, this.keyId, this.credentialType }).GetHashCode();
		}
		/// <summary>
		/// Returns the shared static view name, which is the same for every instance.
		/// </summary>
		public virtual string GetTableName()
		{
			return AzureAppCredentialsViewMap.viewName;
		}
	}
}
