/*
 * Runs an Exchange PowerShell cmdlet through the runspace held by an ExchPsClient, reads the
 * properties of the first object it returns, and passes a map of property names to .NET types to
 * DeveloperUtil.GeneratePersistantClassExchange2. CompareProps also compares the returned property
 * names with the public properties of a given .NET type and logs three lists. GetPsProps instead
 * works out each property's type from the type name PowerShell reports for it. Both methods run
 * the cmdlet only when the client reports it is initialized. Each call creates a fresh PowerShell
 * instance bound to that runspace. Any exception is caught, logged and recorded as an app event.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Tracking;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace Zalmevan.Office365.Exchange.Operations
{
    public class DevHelper
    {
        public static string TablePrefix = "o365_exo_";
        public static void GenerateClasses()
        {

        }
        /// <summary>
        /// Runs the cmdlet against one fixed Identity value and compares the first result's
        /// property names with targetType's public property names. Properties that targetType lacks
        /// and whose value is non-null are collected with their runtime type and used to generate a
        /// class named "MailboxStatistics2". Properties with a null value give no type, so they are
        /// only logged with an "X:" prefix.
        /// </summary>
        public static void CompareProps(string cmdlet, Type targetType)
        {
            try {
                using (var psClient = new ExchPsClient()) {
                    if (psClient.isInitialized) {
                        Collection<PSObject> psObjects;
                        using (PowerShell ps = PowerShell.Create()) {
                            // Uses the runspace owned by psClient instead of a default one, so
                            // this block has to stay inside psClient's using block, before that
                            // client is disposed.
                            ps.Runspace = psClient._runspace;
                            var command = new System.Management.Automation.Runspaces.Command(cmdlet);
                            command.Parameters.Add("Identity", "55de55eb-6eda-42fd-89a3-48fd4cfcfd43");
                            ps.Commands.AddCommand(command);
                            psObjects = ps.Invoke();
                            // Any error or warning records left on the instance are dropped
                            // without being read, so non-terminating cmdlet errors show up only as
                            // an empty or partial result.
                            ps.Streams.ClearStreams();
                            Log.Info("Response Get-Mailbox: " + (psObjects != null ? psObjects.ToJsonString() : null));
                        }

                        // This is a lazy LINQ query over targetType's property names, and it is
                        // enumerated again by each Contains call and by Except below.
                        var propInfo = targetType.GetProperties().ToList().Select(x => x.Name);
                        List<string> notFound = new List<string>();
                        List<string> notFoundis0 = new List<string>();
                        List<string> allServerProps = new List<string>();
                        List<string> allCloudProps = new List<string>();

                        Dictionary<string, Type> extraProps = new Dictionary<string, Type>();

                        if (psObjects != null && psObjects.Count > 0) {
                            var psObject = psObjects[0] as PSObject;
                            foreach (PSPropertyInfo prop in psObject.Properties) {
                                // Here notFound gathers the names present on both sides, which are
                                // logged as FoundBoth, while notFoundis0 gathers the names the
                                // cmdlet returned that targetType does not have.
                                if (propInfo.Contains(prop.Name)) {
                                    notFound.Add(prop.Name);
                                }
                                else {
                                    notFoundis0.Add(prop.Name);
                                    if (prop.Value != null)
                                        extraProps.Add(prop.Name, prop.Value?.GetType());
                                    else
                                        Log.Info("X: " + prop.Name);
                                }
                                allCloudProps.Add(prop.Name);
                            }

                            // The type's properties minus the shared ones gives the names only
                            // targetType has. For example, type properties {A,B,C} and cmdlet
                            // properties {B,C,D} give FoundBoth [B,C], NotFoundInServer [D] and
                            // NotFoundInCloud [A].
                            allServerProps = propInfo.Except(notFound).ToList();
                            Log.Info($"\n\nFoundBoth: {notFound.ToJsonString(true)} " +
                                $"\n\nNotFoundInServer:{notFoundis0.ToJsonString(true)} " +
                                $"\n\nNotFoundInCloud:{allServerProps.ToJsonString(true)}");

                            DeveloperUtil.GeneratePersistantClassExchange2("MailboxStatistics2", extraProps);
                        }
                    }
                }
            }

            catch (Exception ex) {
                Tracker.UpdateAppEvent("PsExecErr-HandleDehydratedTenant", ex.ToJsonString());
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Runs the cmdlet with no parameters, maps every property of the first result to a type,
        /// and generates a persistent class named className from that map. Generation also runs
        /// when the client is not initialized or nothing came back, and then the map is empty.
        /// </summary>
        public static void GetPsProps(string cmdlet, string className)
        {
            try {
                Dictionary<string, Type> extraProps = new Dictionary<string, Type>();
                using (var psClient = new ExchPsClient()) {
                    if (psClient.isInitialized) {
                        Collection<PSObject> psObjects;
                        using (PowerShell ps = PowerShell.Create()) {
                            ps.Runspace = psClient._runspace;
                            var command = new System.Management.Automation.Runspaces.Command(cmdlet);
                            ps.Commands.AddCommand(command);
                            psObjects = ps.Invoke();
                            ps.Streams.ClearStreams();
                            Log.Info("Response " + cmdlet + ": " + (psObjects != null ? psObjects.ToJsonString(true) : null));
                        }

                        if (psObjects != null && psObjects.Count > 0) {
                            var psObject = psObjects[0] as PSObject;
                            foreach (PSPropertyInfo prop in psObject.Properties) {
                                // Type.GetType returns null for names it cannot load here, such as
                                // the "Deserialized."-prefixed names of objects that came back
                                // from a remote session, so those names go to the fallbacks below.
                                var type = Type.GetType(prop.TypeNameOfValue);
                                Log.Info($"{prop.Name} {prop.Value} {prop.TypeNameOfValue} {type}");
                                if (type == null) {
                                    // Multi-valued string properties become List<string>, other
                                    // multi-valued properties become object, and any other
                                    // unresolved property becomes string. The string test has to
                                    // come first because its prefix also matches the general
                                    // multi-valued test.
                                    if (prop.TypeNameOfValue.StartsWith("Deserialized.Microsoft.Exchange.Data.MultiValuedProperty`1[[System.String"))
                                        type = typeof(List<string>);
                                    else if (prop.TypeNameOfValue.StartsWith("Deserialized.Microsoft.Exchange.Data.MultiValuedProperty"))
                                        type = typeof(object);
                                    else
                                        type = typeof(string);
                                }
                                // Add throws on a repeated property name, and that would send the
                                // whole run into the catch below before any class is generated.
                                extraProps.Add(prop.Name, type);
                            }
                        }
                    }
                }
                DeveloperUtil.GeneratePersistantClassExchange2(className, extraProps);
            }

            catch (Exception ex) {
                Tracker.UpdateAppEvent("PsExecErr-HandleDehydratedTenant", ex.ToJsonString());
                Log.Exception(ex);
            }
        }
    }
}
