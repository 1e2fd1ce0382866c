/*
 * Keeps a process-wide static registry that links lowercased global reference names to attribute
 * ids for each persistent model type. Add fills two parallel maps, one keyed by Type and one keyed
 * by the type's FullName, and for data-source registrations also a name-to-type map and a
 * name-to-attribute-id map. The lookup methods resolve names back to attribute metadata through
 * AttributesCache, or find which types carry one name or a whole set of names. Remove finds the
 * type through ReportConfigCache and drops its per-type entries. Nothing is locked, so calls that
 * register and calls that read share the same dictionaries.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.AppEnvironment;
using System.Runtime.Caching;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    public class GlobalAttributeReference
    {
        /// <summary>
        /// Per type, maps each lowercased global reference name to its attribute id; the first id
        /// registered for a name is kept.
        /// </summary>
        private static Dictionary<Type, Dictionary<string, int>> ClassToGlobalId = new Dictionary<Type, Dictionary<string, int>>();
        /// <summary>
        /// Holds the same name-to-id data as ClassToGlobalId, keyed by the type's FullName so
        /// callers that only have a model name string can look it up.
        /// </summary>
        public static Dictionary<string, Dictionary<string, int>> persistentModelToGlobalId = new Dictionary<string, Dictionary<string, int>>();
        /// <summary>
        /// Filled only by data-source registrations, and a later registration of the same name
        /// replaces the earlier type.
        /// </summary>
        public static Dictionary<string, Type> globalIdenfiersToType = new Dictionary<string, Type>();
        public static Dictionary<string, long> globalAttributeIdForIndentifierName = new Dictionary<string, long>();


        /// <summary>
        /// Returns true when the name is registered, already present, or skipped in dev mode, and
        /// false only when an exception is caught, for example a null name failing at ToLower.
        /// </summary>
        public static bool Add(Type type, string globalReferenceName, int attributeId, bool isDataSource = false)
        {
            try
            {
                
                // Names are stored lowercased, and every lookup below lowercases its argument the
                // same way before matching, except the two identifier lookups at the end of the
                // class.
                globalReferenceName = globalReferenceName . ToLower() ;
                // Only in dev mode are names checked: an empty name is skipped silently and a name
                // without a colon is logged and skipped, both still returning true.
                if(AppConfig.IsDevMode)
                {
                    if(globalReferenceName.IsNullOrEmpty()) return true;
                    if ( ! globalReferenceName . Contains( ":" ) )
                    {
                        Log.Error( "Invalid data found: " + Log.GetParamInfo( type , globalReferenceName , attributeId ) ) ;
                        return true;
                    }
                }
                
                // The data-source maps are written before the duplicate check, so they take the
                // latest type and id even when the per-type maps keep the first one.
                if(isDataSource == true)
                {
                    globalIdenfiersToType[globalReferenceName] = type;
                    globalAttributeIdForIndentifierName[globalReferenceName] = attributeId;
                }
                
                


                // Both per-type dictionaries are created together when a type is first seen, which
                // keeps their keys in step for later Add calls.
                if (ClassToGlobalId.ContainsKey(type) == false)
                {
                    ClassToGlobalId[type] = new Dictionary<string, int>();
                    persistentModelToGlobalId[type.FullName] = new Dictionary<string, int>();
                }

                // A repeated name for the same type is ignored, so DelegationMapping.Add runs once
                // per type and name pair.
                if (ClassToGlobalId[type].ContainsKey(globalReferenceName) == false)
                {
                    ClassToGlobalId[type].Add(globalReferenceName, attributeId);
                    DelegationMapping.Add(type, globalReferenceName);
                    persistentModelToGlobalId[type.FullName].Add(globalReferenceName, attributeId);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex,"Error while adding " + Log.GetParamInfo(type , globalReferenceName , attributeId) );
                return false;
            }
        }

        /// <summary>
        /// Does nothing when the model name is not in ReportConfigCache.persistentModelTypes or the
        /// type was never registered; the data-source maps and DelegationMapping are left as they
        /// are.
        /// </summary>
        public static void Remove( string persistentModel )
        {
            Type type = null;
            if(ReportConfigCache.persistentModelTypes.ContainsKey(persistentModel)) type = ReportConfigCache.persistentModelTypes[persistentModel];

            if(type != null)
            {
                if ( ClassToGlobalId.ContainsKey( type ) )
                {
                    ClassToGlobalId . Remove( type );
                    persistentModelToGlobalId . Remove( persistentModel );
                }
            }
        }

        /// <summary>
        /// Returns null when the type or the lowercased name is not registered, or when an
        /// exception is caught and logged.
        /// </summary>
        public static Essentials.Configurations.Attributes.Attributes Get(Type type, string globalReferenceName)
        {
            try
            {
                globalReferenceName = globalReferenceName . ToLower() ;
                if ( ClassToGlobalId . NotContainsKey( type ) )
                {
                }
                else
                {
                    if ( ClassToGlobalId [ type ] . NotContainsKey( globalReferenceName ) )
                    {
                    }
                    else
                    {
                        return AttributesCache.GetAttributeInfo(type.FullName, ClassToGlobalId [ type ] [ globalReferenceName ]) ;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "type:" + type.Name + " " + globalReferenceName);
                Log.Info(Environment.StackTrace);
            }

            return null;
        }
        /// <summary>
        /// A model that was never registered raises KeyNotFoundException, which is logged, and a
        /// new empty dictionary is returned that is not stored in the registry.
        /// </summary>
        public static Dictionary<string,int> Get(Type type)
        {
            try{
                return persistentModelToGlobalId[type.FullName];
            }catch(Exception e){
                Log.Exception(e, "");
                return new Dictionary<string,int>();
            }
                   
        }

        /// <summary>
        /// Yields a pair of type and attribute name for each registered type that has the name;
        /// types whose attribute lookup throws are logged and skipped.
        /// </summary>
        public static IEnumerable<KeyValuePair<Type, string>> Get(string globalReferenceName)
        {
            var items = ClassToGlobalId.DeepCopy();
            globalReferenceName = globalReferenceName.ToLower();
            foreach (var info in items)
            {
                if (info.Value.ContainsKey(globalReferenceName))
                {
                    KeyValuePair<Type, string> result = default(KeyValuePair<Type, string>);
                    try
                    {
                        var type = info.Key;
                        var attribute_name = AttributesCache.GetAttributeInfo(type.FullName, ClassToGlobalId[type][globalReferenceName]).attributeName;
                        result = new KeyValuePair<Type, string>(type, attribute_name);
                    }
                    catch (Exception e)
                    {
                        Log.Error(info.ToJsonString());
                    }
                    // A pair with both a null type and a null name equals the default value and is
                    // not yielded, which filters out the failed lookups above.
                    if ( ! result . Equals( default( KeyValuePair<Type, string> ) ) ) yield return result;
                }
            }
        }

        /// <summary>
        /// Yields a type only when its map holds every requested name after lowercasing; with an
        /// empty list, each registered type is yielded.
        /// </summary>
        public static IEnumerable<Type> Get(List<string> globalReferenceName)
        {
            var items = ClassToGlobalId.DeepCopy();
            foreach (var info in items)
            {
                bool addItem = true;
                foreach (var globalReference in globalReferenceName)
                {
                    if (info.Value.ContainsKey(globalReference.ToLower()) == false)
                    {
                        addItem = false;
                        break;
                    }
                }

                if (addItem)
                {
                    Type result = null;
                    try
                    {
                        result = info.Key;
                    }
                    catch (Exception e)
                    {
                        Log.Error($"{e} , {info.ToJsonString()}");
                    }
                    if (result.Equals(null) == false) yield return result;
                }
            }
        }

        /// <summary>
        /// Matches keys that end with the lowercased argument, so "name" matches a key such as
        /// "customer:name"; an unknown model logs an error and yields nothing.
        /// </summary>
        public static IEnumerable<Essentials.Configurations.Attributes.Attributes> GetBySuffix(string persistentModel, string globalReferencePrefix)
        {
            if(persistentModelToGlobalId.NotContainsKey(persistentModel))
            {
                Log.Error("The model '"+persistentModel+"' not found!");
                yield break;
            }
            globalReferencePrefix = globalReferencePrefix.ToLower();
            foreach (var item in persistentModelToGlobalId[persistentModel])
            {
                if(item.Key.EndsWith(globalReferencePrefix))
                {
                    // The attribute lookup is keyed by the type's short Name taken from
                    // ReportConfigCache, not its FullName.
                    yield return AttributesCache.GetAttributeInfo(ReportConfigCache.persistentModelTypes[persistentModel].Name, item.Value);
                }
            }
        }

        /// <summary>
        /// Stored keys are already lowercase and unique, so at most one attribute is yielded.
        /// </summary>
        public static IEnumerable<Essentials.Configurations.Attributes.Attributes> Get(string persistentModel, string globalReferenceName)
        {
            if(persistentModelToGlobalId.NotContainsKey(persistentModel))
            {
                Log.Error("The model '"+persistentModel+"' not found!");
                yield break;
            }
            globalReferenceName = globalReferenceName.ToLower();
            foreach (var item in persistentModelToGlobalId[persistentModel])
            {
                if(item.Key.Equals(globalReferenceName, StringComparison.OrdinalIgnoreCase))
                {
                    yield return AttributesCache.GetAttributeInfo(ReportConfigCache.persistentModelTypes[persistentModel].Name, item.Value);
                }
            }
        }

        /// <summary>
        /// Returns the registry's own dictionary, not a copy, so a caller that changes it changes
        /// the registry; an unknown model gets a new empty dictionary.
        /// </summary>
        public static Dictionary<string,int> GetAll(string persistentModel)
        {
            
            if(persistentModelToGlobalId.NotContainsKey(persistentModel))
            {
                return new Dictionary<string, int>();
            }
            return persistentModelToGlobalId[persistentModel];
        }

        /// <summary>
        /// Exposes the live type-keyed map itself, not a snapshot.
        /// </summary>
        public static Dictionary<Type, Dictionary<string, int>> getGlobalGuid()
        {
            return ClassToGlobalId;
        }

        public static void Print()
        {
        }

        /// <summary>
        /// The name is trimmed and lowercased before lookup; an unknown model, an unknown name or a
        /// null name all give 0.
        /// </summary>
        public static int GetAttributeId(string persistentModel , string globalReferenceName)
        {
            try
            {
                return persistentModelToGlobalId[persistentModel][globalReferenceName.Trim().ToLower()];
            }
            catch (Exception e)
            {
                return 0;
            }

        }

        /// <summary>
        /// The identifier is looked up exactly as passed, but Add stored it lowercased, so a
        /// mixed-case identifier returns null; a null identifier throws inside ContainsKey, is
        /// logged, and also returns null.
        /// </summary>
        public static Type getGlobalPersistantModelForIdenfier(string globalIdenfier)
        {
            try
            {
                if(globalIdenfiersToType.ContainsKey(globalIdenfier) == true)
                {
                    return globalIdenfiersToType[globalIdenfier];
                }
            }
            catch(Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }


        public static Essentials.Configurations.Attributes.Attributes getAttributeInfoForGlobalIdenfier(string identifier)
        {
            try
            {
                if(globalAttributeIdForIndentifierName.ContainsKey(identifier) == true)
                {
                    // The id is the one recorded by the latest data-source registration of this
                    // identifier.
                    return AttributesCache.GetAttributeByAttributeId(globalAttributeIdForIndentifierName[identifier]);
                }
            }
            catch(Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }
    }
}
