/*
 * Runs a fixed PowerShell script in a new runspace that signs in through the MSOnline module and
 * lists account SKUs. It then wraps each output object in a LicenseUsage record stamped with 1 and
 * the local current time, inserts each record into the database and returns them in a list. Any
 * exception is logged, and the list is returned holding whatever was collected before the failure,
 * or nothing at all.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Newtonsoft.Json.Linq;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.Operations.ReportingPowerShell
{
    public class PowerShellDataFetcher
    {
        public static List<Object> Test()
        {
            string email = "user@tenant.onmicrosoft.com";
            string password = "";
            List<object> list = new List<object>();
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // The script first builds a credential from the local email and password strings,
                // then imports the module, connects and queries the SKUs. Assignment lines write
                // nothing to the pipeline, so the output comes from the remaining commands.
                sb.AppendLine($"$password = ConvertTo-SecureString \"{password}\" -AsPlainText –Force");
                sb.AppendLine($"$credential = New-Object  System.Management.Automation.PsCredential(\"{email}\",$password)");
                sb.AppendLine("$cred = Get-Credential -cred $credential");
                sb.AppendLine("Import-Module MSOnline");
                sb.AppendLine("Connect-Msolservice -cred $cred");
                sb.AppendLine("Get-MsolAccountSku");
                System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject> PSOutput = null;
                // The runspace is closed in the finally block even when Invoke throws. That
                // exception skips the loop below and reaches the outer catch.
                using (var runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace())
                {
                    try
                    {
                        runspace.Open();
                        var pipeline = runspace.CreatePipeline();
                        pipeline.Commands.AddScript(sb.ToString());
                        System.Console.WriteLine("Invoking Ps...");
                        PSOutput = pipeline.Invoke();
                    }
                    finally
                    {
                        runspace.Close();
                    }
                }

                // Each PowerShell output object becomes one inserted row. If an insert throws, the
                // rows inserted before it remain in the database and in the returned list.
                foreach (PSObject str in PSOutput)
                {
                    Office365.Operations.Reporter.ReportingWebService.ReportObject.LicenseUsage licenseUsage = new Office365.Operations.Reporter.ReportingWebService.ReportObject.LicenseUsage(1, DateTime.Now, str);
                    Zalmevan.ProductCore.Persistence.DBService.Insert(licenseUsage);
                    list.Add(licenseUsage);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return list;
        }
    }
}
