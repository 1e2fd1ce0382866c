/*
 * Defines a condition rule row for an email template, identified by the pair of conditionId and
 * TemplateId. Equals and GetHashCode compare only that pair, matching the composite key in
 * EmailTemplateConditionRulesMap.
 */
using ZalmeVan.Essentials.Core.TableConfigurations;
using Microsoft.AspNetCore.SignalR;
using Npgsql;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.Essentials.MailTemplates.Management
{
    public class EmailTemplateConditionRules : ITenant
    {
        public virtual int conditionId { get; set; }

        public virtual int TemplateId { get; set; }

        public virtual string conditionRule { get; set; }

        public virtual string conditionName { get; set; }

        public virtual bool isDefault { get; set; }

        public override bool Equals(object obj)
        {
            EmailTemplateConditionRules other = obj as EmailTemplateConditionRules;
            if (other == null)
            {
                return false;
            }
            if (((this.conditionId == other.conditionId) 
                        && (this.TemplateId == other.TemplateId)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The hash is built by joining the two numbers into one string, so (1, 23) and (12, 3)
        /// both hash "123"; Equals still tells them apart.
        /// </summary>
        public override int GetHashCode()
        {
            return $"{conditionId}{TemplateId}".GetHashCode();
        }

        /// <summary>
        /// Adds one to the first value that DBService.GetMaxMinValue returns for conditionId across
        /// the whole table, not just one template.
        /// </summary>
        public static int GetNextConditionId()
        {
            int ConditionId = (int)DBService.GetMaxMinValue(typeof(EmailTemplateConditionRules), "conditionId")[0] + 1;
            return ConditionId;
        }
    }
}
