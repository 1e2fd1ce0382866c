/*
 * Builds and updates directory objects from a dictionary of changed attributes.
 * PrepareBaseObjectInfo makes an empty instance of the named type and takes its id out of the
 * dictionary. PrepareSubObjectInfo then walks the remaining entries and marks removals. It hands
 * each other entry to HandleAttribute, which looks up the attribute's metadata and converts the
 * value by its transformation type. Both public methods change the caller's dictionary, and errors
 * are logged rather than thrown.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Constants;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Constants;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Util
{
    public class ObjectDeserializer
    {
        #region Public Methods

        /// <summary>
        /// Create base object and set base column which is not deleted during an update
        /// </summary>
        /// <param name="objectChanges"></param>
        /// <param name="objectTypeName"></param>
        /// <returns></returns>
        public static DirectoryObject PrepareBaseObjectInfo(Dictionary<string, object> objectChanges, string objectTypeName)
        {
            // The type name is a persistent model full name; only its class-name part is parsed
            // into a DirectoryObjectType.
            var objectType = DirectoryObjectType.Parse(PersistentModelInfo.GetClassNameFromPersistentModelFullName(objectTypeName));
            var directoryObject = (DirectoryObject)objectType.GetInstance();
            directoryObject.id = new Guid(objectChanges["id"].ToString());
            directoryObject.objectType = objectType.id;
            // Removing "id" here means a later pass over the same dictionary, such as
            // PrepareSubObjectInfo, does not handle it as an ordinary attribute.
            objectChanges.Remove("id");

            return directoryObject;
        }

        /// <summary>
        /// update the object value based on the given object changes
        /// </summary>
        /// <param name="directoryObject"></param>
        /// <param name="objectChanges"></param>
        /// <param name="objectType"></param>
        /// <returns></returns>
        public static DirectoryObject PrepareSubObjectInfo(DirectoryObject directoryObject, Dictionary<string, object> objectChanges, DirectoryObjectType objectType, DirectoryObject oldDirectoryObject = null)
        {
            try
            {
                // With a previous version, the result starts as a deep copy of it rather than the
                // passed object. Its deletion flags are cleared and deletedDateTime is reset to
                // DateTime.MinValue, so an incoming change revives the object unless this batch
                // removes it again.
                if (oldDirectoryObject != null)
                {
                    directoryObject = oldDirectoryObject.DeepCopy();
                    directoryObject.aad_isDeleted = false;
                    directoryObject.aad_isSoftDeleted = false;
                    objectType.properties["deletedDateTime"].SetValue(directoryObject, DateTime.MinValue);
                }

                foreach (var keyValPair in objectChanges)
                {
                    var attributeName = keyValPair.Key;

                    if (keyValPair.Key.EndsWith("@odata.mediaContentType"))
                        attributeName = keyValPair.Key.Split('@')[0];
                    // Note: .@delta is for backward compatibility for records synced in old delta api, once the table is cleared we have to remove manual trails
                    if (keyValPair.Key.EndsWith("@delta"))
                        attributeName = keyValPair.Key.Split('@')[0];
                    else
                    {
                        if (keyValPair.Key.EndsWith("@removed"))
                        {
                            // The object is marked deleted and stamped now. The "reason" decides
                            // soft deletion: "deleted" means not soft-deleted, "changed" means
                            // soft-deleted.
                            directoryObject.aad_isDeleted = true;
                            objectType.properties["deletedDateTime"].SetValue(directoryObject, DateTime.UtcNow);
                            attributeName = "removed";
                            var removedObj = JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(objectChanges["@removed"]).ToString());
                            var reason = (string)removedObj["reason"];
                            if (reason == "deleted")
                                directoryObject.aad_isSoftDeleted = false;
                            else if (reason == "changed")
                                directoryObject.aad_isSoftDeleted = true;
                            // Once a removal is seen, any entries after it are not applied.
                            break;
                        }
                        HandleAttribute(directoryObject, oldDirectoryObject, objectChanges, attributeName.Replace('.', '_'), objectChanges[keyValPair.Key]);
                    }
                }

                // A hard delete (deleted, not soft-deleted) gets its deletedDateTime set again to
                // the current UTC time.
                if (!directoryObject.aad_isSoftDeleted && directoryObject.aad_isDeleted)
                    objectType.properties["deletedDateTime"].SetValue(directoryObject, DateTime.Now.ToUniversalTime());

                // Any incoming deletion flags are removed from the caller's dictionary after the
                // loop, so they are not stored as ordinary changes.
                if (objectChanges.ContainsKey("aad_isDeleted"))
                {
                    objectChanges.Remove("aad_isDeleted");
                    objectChanges.Remove("aad_isSoftDeleted");
                }
            }
            catch (Exception ex)
            {
                // On failure the exception is logged and the partly updated object is still
                // returned.
                Log.Exception(ex, null, true);
            }
            return directoryObject;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Add value to the corresponding property based on objectChanges
        /// </summary>
        /// <param name="newDirectoryObject"></param>
        /// <param name="oldDirectoryObject"></param>
        /// <param name="objectChanges"></param>
        /// <param name="attributeName"></param>
        /// <param name="attributeValue"></param>
        private static void HandleAttribute(DirectoryObject newDirectoryObject, DirectoryObject oldDirectoryObject, Dictionary<string, object> objectChanges, string attributeName, object attributeValue)
        {
            // Metadata is found through the type id stored on the object, so the object's
            // objectType must already be set, as PrepareBaseObjectInfo does.
            var objectType = DirectoryObjectType.ItemsById[newDirectoryObject.objectType];

            try
            {
                var attributeInfo = AttributesCache.GetAttributeInfo(objectType.classType.FullName, attributeName, false);

                if (attributeInfo != null)
                {
                    // A special-case handler may fully process the attribute; if it reports false,
                    // the generic conversion below still runs.
                    if (SpecialCaseProperties.HasHandling(objectType, attributeInfo.attributeId))
                    {
                        var processStatus = SpecialCaseProperties.Handle(objectType, attributeInfo.attributeId, oldDirectoryObject, newDirectoryObject, objectChanges);
                        if (processStatus)
                            return;
                    }

                    var km = objectType.properties[attributeName];
                    if (km != null)
                    {
                        // Null or an empty JSON array clears the property. Otherwise the value is
                        // converted by transformation type, and an int with transformation id 1 is
                        // tested first and always stores 0. For example, MultiValueString
                        // ["a","b"] is stored as the JSON text ["a","b"], and DateTime text is
                        // parsed and kept in UTC.
                        if (attributeValue == null || attributeValue.ToString() == "[]")
                            km.SetValue(newDirectoryObject, null);
                        else if (attributeInfo.dataTransformationType.id == 1 && attributeInfo.dataTransformationTypeString == "int")
                            km.SetValue(newDirectoryObject, 0);
                        else if (attributeInfo.dataTransformationType.id == DataTransformationType.Default.id)
                            km.SetValue(newDirectoryObject, attributeValue);
                        else if (attributeInfo.dataTransformationType.id == DataTransformationType.Guid.id)
                            km.SetValue(newDirectoryObject, new Guid(attributeValue.ToString()));
                        else if (attributeInfo.dataTransformationType.id == DataTransformationType.MultiValueString.id)
                            km.SetValue(newDirectoryObject, JsonConvert.SerializeObject(attributeValue));
                        else if (attributeInfo.dataTransformationType.id == DataTransformationType.DirectoryObjectType.id)
                            km.SetValue(newDirectoryObject, DirectoryObjectType.Parse(attributeValue.ToString()).id);
                        else if (attributeInfo.dataTransformationType.id == DataTransformationType.DirectoryLinkType.id)
                            km.SetValue(newDirectoryObject, DirectoryLinkType.Parse(attributeValue.ToString()).id);
                        else if (attributeInfo.dataTransformationType.id == DataTransformationType.DateTime.id)
                            km.SetValue(newDirectoryObject, DateTime.Parse(attributeValue.ToString()).ToUniversalTime());
                        else if (attributeInfo.dataTransformationType.id == DataTransformationType.LocalDateTime.id)
                            km.SetValue(newDirectoryObject, DateTime.Parse(attributeValue.ToString()).ToLocalTime());
                        else
                            Log.Enabled($"DataTransformationType is unhandled for '{attributeInfo.dataTransformationType.name}'");
                    }
                    else
                    {
                        Log.Enabled($"property '{attributeName} not found for type '{objectType.name}'");
                    }
                }
                else
                {
                    Log.Enabled($"attributeInfo not found for property'{attributeName}' under type '{objectType.name}' collection ");
                }
            }
            catch (Exception ex)
            {
                // A conversion error is logged with type, attribute and value, and the property
                // keeps its earlier value.
                Log.Exception(ex, $"objectType:{objectType.name} attributeName:{attributeName} attributeValue:{attributeValue}", true);
            }
        }
        #endregion
    }
}
