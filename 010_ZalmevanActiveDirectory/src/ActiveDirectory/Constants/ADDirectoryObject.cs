/*
 * Reads a directory search result into a small record of whether the account is disabled, and
 * keeps a registry of directory object kinds, each tied to a .NET class. statesResult scans the
 * result's property names twice: first to drop deleted objects, then to read the disabled flag.
 * Each ADDirectoryObjectType registers itself in two lookup tables when the static constructor
 * builds it, and both Parse overloads read those tables, falling back to Unknown.
 */
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using System.ComponentModel;
using System.DirectoryServices;
using System.Collections.Generic;
using System;

namespace ActiveDirectory.Constants
{
    public class ActiveDDirectoryObject
    {
        public static ActiveDDirectoryObject userstate;
        public virtual int tenantId { get; set; }
        public virtual int objectType { get; set; }
        public virtual bool adisdisable { get; set; }

        /// <summary>
        /// Returns the state built for this result, or null for a deleted object (one carrying "isdeleted").
        /// </summary>
        public static ActiveDDirectoryObject statesResult(SearchResult result)
        {
            // Stays null for a deleted object, and that null is what the caller gets back.
            ActiveDDirectoryObject userstate = null;
            bool notDeleted = true;
            // The whole name list is checked before any record is built, so a deleted object gives
            // null even when it also carries the disabled flag.
            foreach (string propName in result.Properties.PropertyNames)
            {
                if (propName == "isdeleted")
                {
                    notDeleted = false;
                }
            }
            if (notDeleted)
            {
                int count = 0;
                foreach (string propName in result.Properties.PropertyNames)
                {
                    // The first value must be a boolean or the cast throws; tenantId and
                    // objectType stay 0 in the new record.
                    if (propName == "accountdisabled")
                    {
                        count++;
                        userstate = new ActiveDDirectoryObject()
                        {
                            adisdisable = (bool)result?.Properties["accountdisabled"][0]
                        };
                    }
                }
                // With no disabled property the account counts as enabled; for example, a result
                // holding only a name gives adisdisable false.
                if (count == 0)
                {
                    userstate = new ActiveDDirectoryObject()
                    {
                        adisdisable = false
                    };
                }
            }
            return userstate;
        }
    }

    public class ADDirectoryObjectType
    {
        public static ADDirectoryObjectType Unknown;
        public static ADDirectoryObjectType User;
        public static ADDirectoryObjectType Group;
        public static ADDirectoryObjectType Contact;
        /// <summary>
        /// Field initializers run before the static constructor body, so both tables exist before
        /// the constructor calls below add to them.
        /// </summary>
        public static Dictionary<string, ADDirectoryObjectType> ItemsByName = new Dictionary<string, ADDirectoryObjectType>();
        public static Dictionary<int, ADDirectoryObjectType> ItemsById = new Dictionary<int, ADDirectoryObjectType>();
        public readonly int id;
        public readonly string name;
        public readonly PropertyDescriptorCollection properties;
        public readonly Type classType;

        /// <summary>
        /// Names and ids must be unique, because Dictionary.Add throws on a repeat and the type
        /// would then fail to initialize.
        /// </summary>
        static ADDirectoryObjectType()
        {
            Unknown = new ADDirectoryObjectType(0, "Unknown", typeof(object));
            User = new ADDirectoryObjectType(1, "ADUser", typeof(ADUsers));
        }

        /// <summary>
        /// Lookup is exact and case-sensitive: "ADUser" gives User, while "aduser" or any
        /// unregistered name gives Unknown.
        /// </summary>
        public static ADDirectoryObjectType Parse(string objectType)
        {
            if (ItemsByName.ContainsKey(objectType)) return ItemsByName[objectType];
            return Unknown;
        }

        public static ADDirectoryObjectType Parse(int objectTypeId)
        {
            if (ItemsById.ContainsKey(objectTypeId)) return ItemsById[objectTypeId];
            return Unknown;
        }

        ADDirectoryObjectType(int id, string name, Type classType)
        {
            this.id = id;
            this.name = name;
            this.classType = classType;
            // Builds a throwaway instance to read its property descriptors, so classType needs a
            // public parameterless constructor.
            properties = TypeDescriptor.GetProperties(Activator.CreateInstance(classType));
            ItemsByName.Add(name, this);
            ItemsById.Add(id, this);
        }

        public object GetInstance()
        {
            return Activator.CreateInstance(classType);
        }

        public override string ToString()
        {
            return this.name;
        }
    }
}
