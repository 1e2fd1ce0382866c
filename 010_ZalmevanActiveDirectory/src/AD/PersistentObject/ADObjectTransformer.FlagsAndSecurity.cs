/*
 * Copies values from a directory search result onto a persisted object through AdDbUpdate or
 * reflection. FlagAttributesUpdate can instead return its results as a dictionary. It splits an
 * integer flag attribute into one boolean per member of a nested enum, which it picks by attribute
 * name. SecurityTransformer counts the access rules of entries that are not deleted and stores the
 * raw descriptor bytes. The other transformers store a value count, a boolean, or
 * terminal-services data followed by the string value.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.DirectoryServices;
using System.Linq;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.AccessControl;

namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
	public partial class ADObjectTransformer : ADDirectoryObject
	{
        public static Dictionary<string, bool> FlagAttributesUpdate(SearchResult result, string propertyname, dynamic objname, int DomainId, string WhichObject = null)
        {
            Dictionary<string, bool> Flags = new Dictionary<string, bool>();

            // The value goes from int to uint, so a stored -1 becomes 0xFFFFFFFF and every bit
            // tests as set.
            var dnsFlag = (int)((result.Properties[propertyname][0]));
            uint uAC = (uint)dnsFlag;

            if (objname != null)
            {
                AdDbUpdate(objname, propertyname.Replace('-','_'), (int)uAC); 
            }
            if (uAC >= 0)
            {
                // The nested enum is found by attribute name with hyphens turned into underscores,
                // so "x-y" looks up the type x_y.
                Type t = typeof(Zalmevan.ActiveDirectory.Operations.Helper.AdObjectFlagAttributes).GetNestedType(propertyname.Replace('-','_'));
                foreach (var uac in Enum.GetValues(t))
                {
                    // A flag is true only when all bits of the enum value are present: with uAC 5,
                    // value 4 gives 5&4=4 (true) and value 2 gives 0 (false).
                    bool flag = ((uAC & (uint)uac) == (uint)uac);
                    if (objname != null)
                    {
                        AdDbUpdate(objname, uac.ToString(), flag);
                    }
                    else
                        Flags.Add(uac.ToString().ToLower(),flag);
                }
            }
            // When an object is given, results are written to it and null is returned. Otherwise
            // the dictionary uses lowercased enum names as keys.
            return objname != null ? null : Flags;

        }
        public static void SecurityTransformer(SearchResult result, string propertyname, dynamic objname, int DomainId, string WhichObject = null)
        {
            try
            {
                var IsDeleted = false;
                // A missing isDeleted attribute counts as not deleted.
                if (result.Properties["isDeleted"].Count > 0)
                    IsDeleted = (bool)result.Properties["isDeleted"][0];
                if (!IsDeleted)
                {
                    int aceCount = 0;
                    AuthorizationRuleCollection acl;

                    using (DirectoryEntry entry = result.GetDirectoryEntry())
                    {
                        // Both explicit and inherited rules are read, while the entry is still
                        // open.
                        acl = entry.ObjectSecurity.GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount));
                    }

                    foreach (ActiveDirectoryAccessRule rule in acl)
                    {
                        aceCount++;
                    }

                    AdDbUpdate(objname, propertyname, aceCount);
                    // The descriptor bytes are looked up under the lowercased property name.
                    AdDbUpdate(objname, "rawSecuritydescriptor", (byte[])result.Properties[propertyname.ToLower()][0]);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the rule count may already be written when
                // the descriptor step fails.
                Common.Utils.Log.Exception(ex);
            }
        }

        public static void AttriValueCountTransformer(SearchResult result, string propertyname, dynamic objname, int DomainId, string WhichObject = null)
        {
            var EntryCountName = objname.GetType().GetProperty(propertyname);
            // Stores how many values the attribute has, which is 0 when it is absent.
            EntryCountName.SetValue(objname, result.Properties[propertyname].Count); 
        }

        public static void TSattributeTransformer(SearchResult result, string propertyname, dynamic objname, int DomainId, string WhichObject = null)
        {
            Zalmevan.ActiveDirectory.Operations.Helper.RDCSUserAttributes.GetTsServies(result,objname,propertyname); 
			ADObjectTransformer.stringTransformer(result,propertyname,objname,DomainId);
        }
        public static void BoolTransformer(SearchResult result, string propertyname, dynamic objname, int DomainId, string WhichObject = null)
        {
            AdDbUpdate(objname, propertyname, (bool)(result.Properties[propertyname][0]));
        }
    }
}
