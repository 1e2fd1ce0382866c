/*
 * Holds the per-module registration tables for the delegated service app: the space-separated
 * OAuth scope string requested for each module, the same permissions grouped by resource id, and
 * whether a module is authorized per tenant or per authorizer profile. Each lookup builds its
 * dictionary afresh on every call, and a module missing from a table is logged as an error. The
 * mapper uses the scope string to fill Scopes and the auth scopes to decide how records are
 * matched and which count as MSP-authorized. A prerequisite step runs module-specific setup and
 * stops at the first failure.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.TeamsBot.Setup;
using Zalmevan.Office365.PartnerCenter;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using System;
using System.Collections.Generic;
using System.Text;

namespace Zalmevan.Office365.Operations.Auth.DelegatedServiceApp
{
    public class DelegatedServiceAppRegister
    {
        /// <summary>
        /// Single-module form of the lookup; an unregistered module gives an empty string.
        /// </summary>
        public static string GetModuleScope(Module module) => DelegatedServiceAppRegister.GetModuleScope(new List<Module>() { module });

        /// <summary>
        /// Appends each registered module's scopes followed by a space, then trims the trailing
        /// space. Example: [Mail, FullAccess] gives Mail's two scopes then FullAccess's one, three
        /// tokens separated by single spaces. Unregistered modules are logged and left out, and an
        /// empty list gives an empty string.
        /// </summary>
        public static string GetModuleScope(List<Module> modules)
        {
            StringBuilder scopes = new StringBuilder();

            foreach (Module module in modules)
            {
                // The table is rebuilt inside the loop for each module; the two PartnerCenter
                // entries take their values from PartnerCenterServiceProvider fields.
                var scopeMapping = new Dictionary<Module, string>
                {
                    { Module.Mail, "https://graph.microsoft.com/Mail.ReadWrite.Shared https://graph.microsoft.com/Mail.Send.Shared" },
                    { Module.TeamsBotSetup, "https://dev.teams.microsoft.com/AppDefinitions.ReadWrite https://dev.teams.microsoft.com/Cards.ReadWrite openid profile" },
                    { Module.TeamsBotAppCatalogSubmission, "https://graph.microsoft.com/AppCatalog.ReadWrite.All https://graph.microsoft.com/AppCatalog.Submit" },
                    { Module.SkypeTeamsAPI, "https://ring0.api.interfaces.records.teams.microsoft.com/user_impersonation"},
                    { Module.FullAccess, "https://graph.microsoft.com/Directory.AccessAsUser.All" },
                    { Module.PartnerCenter, PartnerCenterServiceProvider.partnerCenterApiResourceUrl },
                    { Module.PartnerCenterGraph, PartnerCenterServiceProvider.partnerCenterApiGraphResourceUrl }
                };

                if (scopeMapping.ContainsKey(module))
                    scopes.Append(scopeMapping[module]).Append(" ");
                else
                {
                    Log.Error($"Module scope not register yet. Module:{module}");
                }
            }

            return scopes.ToString().TrimEnd();
        }

        /// <summary>
        /// Returns the module's permissions keyed by resource id, each key holding a set of bare
        /// permission names. Mail, TeamsBotAppCatalogSubmission and FullAccess share one resource
        /// key. PartnerCenter and PartnerCenterGraph are not listed here, so they get null, as any
        /// unregistered module does.
        /// </summary>
        public static Dictionary<string, HashSet<string>> GetModuleScopeAsPermissionObject(Module module)      //resourceGuid, scope
        {
            var scopeMapping = new Dictionary<Module, Dictionary<string, HashSet<string>>>
                {
                    { Module.Mail, new Dictionary<string, HashSet<string>>
                        {
                            {"00000003-0000-0000-c000-000000000000", new HashSet<string>
                                {
                                    "Mail.ReadWrite", "Mail.Send"
                                }
                            }
                        }
                    },
                    { Module.TeamsBotSetup, new Dictionary<string, HashSet<string>>
                        {
                            {"e1979c22-8b73-4aed-a4da-572cc4d0b832", new HashSet<string> //Teams.SelfServicePortal.AAD.GDAP 
                                {
                                    "AppDefinitions.ReadWrite", "Cards.ReadWrite", "openid", "profile"
                                }
                            }
                        }
                    },
                    { Module.TeamsBotAppCatalogSubmission, new Dictionary<string, HashSet<string>>
                        {
                            {"00000003-0000-0000-c000-000000000000", new HashSet<string>
                                {
                                    "AppCatalog.ReadWrite.All", "AppCatalog.Submit"
                                }
                            }
                        }
                    },
                    { Module.SkypeTeamsAPI, new Dictionary<string, HashSet<string>>
                        {
                            {"48ac35b8-9aa8-4d74-927d-1f4a14a0b239", new HashSet<string>
                                {
                                    "user_impersonation"
                                }
                            }
                        }
                    },
                    { Module.FullAccess, new Dictionary<string, HashSet<string>>
                        {
                            {"00000003-0000-0000-c000-000000000000", new HashSet<string>
                                {
                                    "Directory.AccessAsUser.All"
                                }
                            }
                        }
                    },
                };
            if (scopeMapping.ContainsKey(module)) return scopeMapping[module];
            else
            {
                Log.Error($"Module scope not register yet.");
                return null;
            }
        }

        /// <summary>
        /// Mail is the only module authorized per profile; every other listed module is
        /// tenant-scoped, and each set has exactly one entry. An unregistered module gets null.
        /// </summary>
        public static HashSet<AuthScope> GetAuthScopesOfModule(Module module)
        {
            var moduleAuthScopeMapping = new Dictionary<Module, HashSet<AuthScope>>
                {
                    { Module.Mail, new HashSet<AuthScope>
                        {
                            AuthScope.Profile
                        }
                    },
                    { Module.TeamsBotSetup, new HashSet<AuthScope>
                        {
                            AuthScope.Tenant
                        }
                    },
                    { Module.TeamsBotAppCatalogSubmission, new HashSet<AuthScope>
                        {
                            AuthScope.Tenant
                        }
                    },
                    { Module.SkypeTeamsAPI, new HashSet<AuthScope>
                        {
                            AuthScope.Tenant
                        }
                    },
                    { Module.FullAccess, new HashSet<AuthScope>
                        {
                            AuthScope.Tenant
                        }
                    },
                    { Module.PartnerCenterGraph, new HashSet<AuthScope>
                        {
                            AuthScope.Tenant
                        }
                    },
                    { Module.PartnerCenter, new HashSet<AuthScope>
                        {
                            AuthScope.Tenant
                        }
                    }
                };


            if (moduleAuthScopeMapping.ContainsKey(module)) return moduleAuthScopeMapping[module];
            else
            {
                Log.Error($"Module auth scope not register yet. Module:{module}");
                return null;
            }
        }

        /// <summary>
        /// ok is ANDed with each module's prerequisite result and checked after every module, so
        /// the thrown exception names the first module that failed and later modules are not
        /// processed. Only TeamsBotSetup has a prerequisite, and other modules pass through. An
        /// exception raised inside BotSetupManager propagates uncaught.
        /// </summary>
        public static void ExecutePrerequisitesProcess(int tenantId, List<Module> modules)
        {
            var ok = true;

            foreach (var module in modules)
            {
                switch (module)
                {
                    case Module.TeamsBotSetup:

                        ok &= BotSetupManager.ExecutePrerequisitesProcess(tenantId);
                        break;

                    default:

                        break;
                }
                if (!ok)
                {
                    var errorMessage = $"DelegatedService ExecutePrerequisites failed on {module} module";
                    Log.Error(errorMessage);
                    throw new Exception(errorMessage);
                }
            }
        }
    }
}
