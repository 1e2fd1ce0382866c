/*
 * Represents a SharePoint content-type audit record whose identity is the pair of tenant and
 * record id. Equality and hashing both use only those two values. Transformation defers to the
 * base record, and any exception it throws is logged instead of rethrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class SharePointContentTypeOperation : AuditRecord
    {
        public virtual String EventSource { get; set; }
        public virtual String UserAgent { get; set; }
        public virtual Guid WebId { get; set; }
        public virtual Guid CorrelationId { get; set; }
        public virtual Guid ApplicationId { get; set; }
        public virtual String ApplicationDisplayName { get; set; }
        public virtual String ItemType { get; set; }
        public virtual Guid ListId { get; set; }
        public virtual Guid ListTitle { get; set; }
        public virtual Guid Site { get; set; }
        public virtual String ListBaseTemplateType { get; set; }
        public virtual String ListBaseType { get; set; }

        public override bool Equals(object obj)
        {
            // An object of another type becomes null, which the check below turns into false.
            SharePointContentTypeOperation p = obj as SharePointContentTypeOperation;

            if (p?.TenantId == this.TenantId && p.Id == this.Id)
                return true;

            return false;
        }

        /// <summary>
        /// Hashes the joined string of TenantId, a pipe and Id, so two records that Equals treats
        /// as equal get the same hash; no other property affects it.
        /// </summary>
        public override int GetHashCode() {
            return String.Join("|", new List<object> { this.TenantId, this.Id }).GetHashCode();
        }
        
        public override void Transform() {
            // An exception from the base transform is logged and swallowed, so callers get a
            // normal return even when the transform fails part way.
            try {
                base.Transform();
            } catch(Exception e) {
                Zalmevan.Common.Utils.Log.Exception(e);
            }
        }
    }
}
