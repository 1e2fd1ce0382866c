/*
 * Builds three static lookup tables keyed by NotifyType once, when the class is first used, by
 * reflecting over every class that implements the five-parameter INotifyInfo interface. Each class
 * is instantiated to read its Type property. That value is the key for the class itself and, when
 * such methods exist, for the return types of its Execute and GetRecipients methods. The static
 * lookups then query these tables, logging an error and returning null or NotifyType.None on a
 * miss.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.Notification.Config
{
    
    public class NotifyTypeRegister
    {
        //all dictionaries are binded with same key.
        //then we will access related fields with key 
        public static Dictionary<NotifyType, Type> NotifyInfoTypeRegister;
        public static Dictionary<NotifyType, Type> OutputResponseTypeRegister;
        public static Dictionary<NotifyType, Type> RecipientsTypeRegister;
        

        /// <summary>
        /// NotifyInfoType is present for every notify type
        /// OutputResponseTyp and RecipientsType is present for triggered or finished notify type
        /// </summary>
        static NotifyTypeRegister()
        {
            NotifyInfoTypeRegister = new Dictionary<NotifyType, Type>();
            OutputResponseTypeRegister = new Dictionary<NotifyType, Type>();
            RecipientsTypeRegister = new Dictionary<NotifyType, Type>();
            // Activator.CreateInstance needs a public parameterless constructor on each class
            // found. If one is missing, the exception escapes the static constructor and every
            // member of this class becomes unusable.
            List<Type> notifyInfoTypes = InterfaceUtil.GetImplementedClasses(typeof(INotifyInfo<,,,,>)).ToList();
            foreach (Type notifyInfoType in notifyInfoTypes)
            {
                object infoObj = Activator.CreateInstance(notifyInfoType);
                NotifyType notifyType = (NotifyType)notifyInfoType.GetProperty("Type").GetValue(infoObj);
                // If two classes report the same Type, the one enumerated later overwrites the
                // earlier entry.
                NotifyInfoTypeRegister[notifyType] = notifyInfoType;


                // GetMethod by name alone throws AmbiguousMatchException if Execute is overloaded.
                // A class without Execute gets no output response entry.
                MethodInfo executeMethod = notifyInfoType.GetMethod("Execute");
                if (executeMethod != null)
                {
                    Type methodReturnType = executeMethod.ReturnType;
                    OutputResponseTypeRegister[notifyType] = methodReturnType;
                }

                // The recipients table is filled only here and has no lookup method in this class.
                MethodInfo recipientsInfoMethod = notifyInfoType.GetMethod("GetRecipients");
                if (recipientsInfoMethod != null)
                {
                    Type methodReturnType = recipientsInfoMethod.ReturnType;
                    RecipientsTypeRegister[notifyType] = methodReturnType;
                }
            }
        }
        /// <summary>
        /// A notify type counts as implemented when some info class reported it as its Type,
        /// whatever methods that class has.
        /// </summary>
        public static bool IsNotifyTypeImplemented(NotifyType notifyType)
        {
            if(NotifyInfoTypeRegister.ContainsKey(notifyType))
                return true;
            return false;
        }

        /// <summary>
        /// returns only available types
        /// </summary>
        /// <returns></returns>
        public static List<NotifyType> GetNotifyTypes()
        {
            //skip 'none' and 'all', and the kinds no info class implements
            return Enum.GetValues(typeof(NotifyType)).Cast<NotifyType>().Skip(2).Where(IsNotifyTypeImplemented).ToList();  //skip starts with 0
        }
        /// <summary>
        /// A miss logs an error and returns null, so callers must check the result before using it.
        /// </summary>
        public static Type GetNotifyInfoType(NotifyType type)
        {
            if (NotifyInfoTypeRegister.ContainsKey(type))
            {
                return NotifyInfoTypeRegister[type];
            }
            else
            {
                Log.Error($"{type} notify info type not register yet.");
                return null;
            }
        }
        /// <summary>
        /// Linear search over the register values. Only an exact type match counts, so a subclass
        /// or interface of a registered class falls through to NotifyType.None.
        /// </summary>
        public static NotifyType GetNotifyType(Type type)
        {
            foreach (KeyValuePair<NotifyType, Type> entry in NotifyInfoTypeRegister)
            {
                if (entry.Value == type)
                {
                    return entry.Key;
                }
            }
            Log.Error($"Type {type.Name} is not registered as a NotifyInfo type.");
            return NotifyType.None;
        }
        /// <summary>
        /// Only types whose info class has an Execute method get an entry. A type that passes
        /// IsNotifyTypeImplemented can therefore still return null here.
        /// </summary>
        public static Type GetOutputResponseType(NotifyType type)
        {
            if (OutputResponseTypeRegister.ContainsKey(type))
            {
                return OutputResponseTypeRegister[type];
            }
            else
            {
                Log.Error($"{type} output response type not register yet.");
                return null;
            }
        }
    }
}
