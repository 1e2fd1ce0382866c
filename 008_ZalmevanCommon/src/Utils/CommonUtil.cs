using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Zalmevan.Common.Utils
{
    public class CommonUtil
    {
        #region Advanced methods
        public static IDictionary MergeDictionaries(IDictionary dict1, IDictionary dict2)
        {
            // Result has dict1's runtime type, which therefore needs a parameterless constructor;
            // inputs are not modified.
            var result = Activator.CreateInstance(dict1.GetType()) as IDictionary;

            // Copy entries from dict1 to result
            foreach (DictionaryEntry entry in dict1)
            {
                result[entry.Key] = entry.Value;
            }

            // Merge entries from dict2
            foreach (DictionaryEntry entry in dict2)
            {
                // On a key in both, JObjects, dictionaries, JArrays and lists are merged; any
                // other pair keeps dict1's value.
                if (result.Contains(entry.Key))
                {
                    var value1 = result[entry.Key];
                    var value2 = entry.Value;

                    if (value1 is JObject jObject1 && value2 is JObject jObject2)
                    {
                        // If values are both JObjects, recursively merge
                        result[entry.Key] = MergeJObjects(jObject1, jObject2);
                    }
                    else if (value1 is IDictionary dict1Value && value2 is IDictionary dict2Value)
                    {
                        // If values are both dictionaries, recursively merge
                        result[entry.Key] = MergeDictionaries(dict1Value, dict2Value);
                    }
                    else if (value1 is JArray jArray1 && value2 is JArray jArray2)
                    {
                        // If values are both JArrays, merge them
                        result[entry.Key] = MergeJArrays(jArray1, jArray2);
                    }
                    else if (value1 is IList list1 && value2 is IList list2)
                    {
                        // If values are both lists, merge them
                        result[entry.Key] = MergeLists(list1, list2);
                    }
                }
                else
                {
                    result[entry.Key] = entry.Value;
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps first-seen order and drops duplicates by Equals and GetHashCode, so reference
        /// items dedupe only by identity unless they override equality.
        /// </summary>
        public static IList MergeLists(IList firstList, IList secondList)
        {
            // Create a new list of the same type as firstList
            var mergedList = Activator.CreateInstance(firstList.GetType()) as IList;

            // Use a HashSet to track seen items to ensure uniqueness
            var seenItems = new HashSet<object>();

            // Add items from the first list that are not already in the merged list
            foreach (var item in firstList)
            {
                if (seenItems.Add(item)) // Only add if it's not already in the set
                {
                    mergedList?.Add(item);
                }
            }

            // Add items from the second list that are not already in the merged list
            foreach (var item in secondList)
            {
                if (seenItems.Add(item)) // Only add if it's not already in the set
                {
                    mergedList?.Add(item);
                }
            }

            return mergedList;
        }

        public static JObject MergeJObjects(JObject firstJObject, JObject secondJObject)
        {
            var result = new JObject();

            // Copy the properties from the first JObject
            foreach (var property in firstJObject.Properties())
            {
                result[property.Name] = property.Value;
            }

            // Merge properties from the second JObject
            foreach (var property in secondJObject.Properties())
            {
                // On conflict only object-object and array-array pairs merge; otherwise the first
                // object's value wins.
                if (result.ContainsKey(property.Name))
                {
                    if (result[property.Name] is JObject existingObject && property.Value is JObject newObject)
                    {
                        // If both values are JObjects, merge them recursively
                        result[property.Name] = MergeJObjects(existingObject, newObject);
                    }
                    else if (result[property.Name] is JArray existingArray && property.Value is JArray newArray)
                    {
                        // If both values are JArrays, merge them
                        result[property.Name] = MergeJArrays(existingArray, newArray);
                    }
                }
                else
                {
                    result[property.Name] = property.Value; // Directly add if no conflict
                }
            }

            return result;
        }

        public static JArray MergeJArrays(JArray firstArray, JArray secondArray)
        {
            var result = new JArray();

            // Track tokens already added
            var uniqueTokens = new HashSet<object>();

            // Add items from the first array, ensuring uniqueness
            foreach (var token in firstArray)
            {
                if (uniqueTokens.Add(token)) // Only add if not already present
                {
                    result.Add(token);
                }
            }

            // Add items from the second array, ensuring uniqueness
            foreach (var token in secondArray)
            {
                if (uniqueTokens.Add(token)) // Only add if not already present
                {
                    result.Add(token);
                }
            }

            return result;
        }
        #endregion

    }
}
