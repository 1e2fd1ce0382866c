/*
 * Maps a database view of an alert policy paired with a recipient email, keeping alert settings
 * and report details as JSON strings for storage and as objects for code. Each string and object
 * pair stays in step: setting either side updates the other, and the object side deserializes
 * lazily when only the string has been loaded. Equality is by policy id plus email, so rows of one
 * policy with different emails are distinct.
 */
using System;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Newtonsoft.Json;
using Zalmevan.Common.Extensions;
namespace Zalmevan.ProductCore.Essentials.Alerting
{
    /// <summary>
    ///     'DB View' class for AlertPolicy and AlertPolicyRecipient hbm.xml files
    /// </summary>
    public class AlertPolicyRecipientView
    {
        public virtual long id { get; set; }

        public virtual string name { get; set; }

        public virtual string description { get; set; }

        public virtual string email { get; set; }

        public virtual DateTime createdDate { get; set; }

        public virtual DateTime modifiedDate { get; set; }

        public virtual long addedBy { get; set; }

        public virtual int addedByScopeType { get; set; }

        public virtual int addedByScopeId { get; set; }

        public virtual string dynamicScope { get; set; }

        public virtual string label { get; set; }

        public virtual int severity { get; set; }

        public virtual bool isTemporary { get; set; }

        public virtual DateTime lastTriggeredTime { get; set; }

        public virtual DateTime lastCheckedTime { get; set; }

        public virtual int dailyNotificationLimit { get; set; }

        public virtual int addedFromPortal { get; set; }

        private string _alertSettingsString { get; set; }

        public virtual string alertSettingsString
        {
            // Always serialized from the object, so edits made through alertSettings show up here.
            // The stored raw string only feeds lazy loading.
            get => this._alertSettings.ToJsonString();
            set
            {
                this._alertSettingsString = value;
                // Deserializes at once on set, and a null value clears the object.
                this._alertSettings = this._alertSettingsString != null ? JsonConvert.DeserializeObject<AlertSettings>(this._alertSettingsString) : null;
            }
        }
        private string _reportsDetailsString { get; set; }

        public virtual string reportsDetailsString
        {
            // Serialized from the current object rather than returning the stored string, for the
            // same reason as alertSettingsString.
            get => this._reportDetails.ToJsonString();
            set
            {
                this._reportsDetailsString = value;
                this._reportDetails = this._reportsDetailsString != null ? JsonConvert.DeserializeObject<ReportDetails>(this._reportsDetailsString) : null;
            }
        }


        /// <summary>
        /// Backing object, null until reportDetails is read or either related property is set.
        /// </summary>
        private ReportDetails _reportDetails { get; set; }
        public virtual ReportDetails reportDetails
        {
            get
            {
                // Deserializes from the stored string on first read, and stays null if no string
                // was set.
                if (this._reportDetails == null)
                    this._reportDetails = this._reportsDetailsString != null ? JsonConvert.DeserializeObject<ReportDetails>(this._reportsDetailsString) : null;
                return this._reportDetails;

            }
            set
            {
                this._reportDetails = value;
                this._reportsDetailsString = value.ToJsonString();
            }
        }

        private AlertSettings _alertSettings { get; set; }
        public virtual AlertSettings alertSettings
        {
            get
            {
                if (this._alertSettings == null)
                    this._alertSettings = this._alertSettingsString != null ? JsonConvert.DeserializeObject<AlertSettings>(this._alertSettingsString) : null;
                return this._alertSettings;
            }
            set
            {
                this._alertSettings = value;
                // Serializes at once, so the stored string matches the new object.
                this._alertSettingsString = value.ToJsonString();
            }

        }



        /// <summary>
        /// Two views are equal when both id and email match. A null argument is never equal.
        /// </summary>
        public override bool Equals(Object obj)
        {
            //Check for null and compare run-time types.
            if (obj == null) return false;
            else
            {
                AlertPolicyRecipientView Recipient = (AlertPolicyRecipientView)obj;
                if (this.id == Recipient.id && this.email == Recipient.email)
                    return true;
                return false;
            }
        }
        public override int GetHashCode()
        {
            // Hashes id and email as one string, consistent with Equals. For id 5 and a null email
            // the string is "5".
            string bothID = this.id.ToString() + this.email;
            return bothID.GetHashCode();
        }
    }
}
