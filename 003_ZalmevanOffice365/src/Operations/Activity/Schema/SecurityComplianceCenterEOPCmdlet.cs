/*
 * Represents an audit record for a cmdlet run in the security and compliance center and pulls
 * readable details out of its Parameters text. Transform first runs base.Transform, then scans
 * Parameters for a fixed set of switches and stores their values in CaseType, Members, FilterName,
 * ExtractDetailsString, NotifyUser, Activity and RetentionDuration. For six OperationId values it
 * also collects every switch ending in Location into a comma-separated LocationsUsed. Equals and
 * GetHashCode use the TenantId and Id pair.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class SecurityComplianceCenterEOPCmdlet:AuditRecord
    {
        public virtual DateTime StartTime { get; set; }
        public virtual string ClientRequestId { get; set; }
        public virtual string CmdletVersion { get; set; }
        public virtual string EffectiveOrganization { get; set; }
        public virtual string UserServicePlan { get; set; }
        public virtual string ClientApplication { get; set; }
        public virtual string Parameters { get; set; }
        public virtual string NonPiiParameters { get; set; }
        public virtual int SecurityComplianceCenterEventType { get; set; }

        public virtual string ExtractDetailsString { get; set; }

        public virtual string Members { get; set; }

        public virtual string FilterName { get; set; }
        public virtual string CaseType { get; set; }
        public virtual string NotifyUser { get; set; }
        public virtual string RetentionDuration { get; set; }

        public virtual string LocationsUsed { get; set; }

        public virtual string Activity { get; set; }
        
        public override bool Equals(object obj)
        {
            var _object = obj as SecurityComplianceCenterEOPCmdlet;
            if (_object?.TenantId == TenantId && _object.Id == Id)
            {
                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return string.Join("|", new List<object>() { TenantId, Id }).GetHashCode();
        }

        public override void Transform()
        {
            try
            {
                // Runs before the parsing below, unlike SecurityComplianceAlerts, which calls its
                // base step last.
                base.Transform();
                var parameterList = new[]
                {
                    "-Case", "-CaseType", "-Identity", "-Name", "-User", "-Member", "-FilterName", "-Members", "-Users"
                };

                if (Parameters.ContainsAnyOf(parameterList))
                {
                    // Contains is a plain substring test, so one switch can match several entries:
                    // "-Members" also contains "-Member", and "-CaseType" contains "-Case".
                    // Entries later in the list overwrite earlier ones, so Members ends with the
                    // bracketed value from "-Members". If both -Identity and -Name appear,
                    // ExtractDetailsString keeps the -Name value.
                    foreach (var parameter in parameterList)
                    {
                        if (Parameters.Contains(parameter))
                        {
                            if (parameter.Equals("-CaseType"))
                                CaseType = RegExUtil.GetValueWithKey(parameter,Parameters);
                            else if(parameter.EqualsAnyOf("-Member","-User"))
                                Members = RegExUtil.GetValueWithKey(parameter,Parameters);
                            else if (parameter.Equals("-FilterName"))
                                FilterName = RegExUtil.GetValueWithKey(parameter,Parameters);
                            else if (parameter.EqualsAnyOf("-Members", "-Users"))
                            {
                                Members = RegExUtil.GetValueInsideBracketWithKey(parameter,Parameters);
                            }
                            else
                                ExtractDetailsString = RegExUtil.GetValueWithKey(parameter,Parameters);
                        }
                    }
                }

                if (Parameters.Contains("-NotifyUser"))
                {
                    NotifyUser = RegExUtil.GetValueInsideBracketWithKey("-NotifyUser", Parameters);
                }

                if (Parameters.Contains("-Operation"))
                {
                    Activity = RegExUtil.GetValueInsideBracketWithKey("-Operation", Parameters);
                }

                if (Parameters.Contains("-RetentionDuration"))
                {
                    RetentionDuration = RegExUtil.GetValueWithKey("-RetentionDuration", Parameters);
                    
                    // A whole number gets a unit, so "30" becomes "30 days"; any other text is
                    // kept as found.
                    if (int.TryParse(RetentionDuration, out int days))
                    {
                        RetentionDuration = days+" days";
                    }
                }
                
                if (OperationId.EqualsAnyOf(12087, 12093, 38069, 38070, 38081, 38080))
                {
                    if (Parameters != null)
                    {
                        // Splits on single spaces, so each token is one switch or one value; only
                        // tokens that start with "-" and end with "Location" count.
                        var Arg = Parameters.Split(' ');
                        foreach (var Args in Arg)
                        {
                            if (Args.StartsWith("-"))
                            {
                                if (Args.TrimEnd().EndsWith("Location"))
                                {
                                    // Removal switches are skipped, so locations being removed
                                    // never appear in LocationsUsed.
                                    if (Args.TrimStart().StartsWith("-Remove"))
                                    {
                                        //DO NOTHING
                                    }
                                    else if (Args.TrimStart().StartsWith("-Add"))
                                    {
                                        // Remove(0, 4) drops the "-Add" prefix, so
                                        // "-AddMailLocation" gives "MailLocation"; each further
                                        // match is appended after a comma.
                                        if (LocationsUsed == null)
                                            LocationsUsed = Args.TrimStart().Remove(0, 4);
                                        else
                                            LocationsUsed = LocationsUsed + "," + Args.TrimStart().Remove(0, 4);
                                    }
                                    else
                                    {
                                        // Takes the text after the first hyphen, so
                                        // "-MailLocation" gives "MailLocation", while
                                        // "-A-BLocation" gives only "A".
                                        if (LocationsUsed == null)
                                            LocationsUsed = Args.Split('-')[1].ToString();
                                        else
                                            LocationsUsed = LocationsUsed + "," + Args.Split('-')[1].ToString();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from the first call on a null Parameters, is logged
                // and swallowed; fields set before it keep their values.
                Log.Exception(e);
            }
        }
    }
}
