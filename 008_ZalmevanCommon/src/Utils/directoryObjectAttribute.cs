/*
 * Method attribute carrying one string, dirObjectType, which is set once through the constructor
 * and can be read through reflection.
 */
using System;

namespace Zalmevan.Common.Utils
{
    [AttributeUsage(AttributeTargets.Method)]
    public class directoryObjectAttribute : Attribute
    {
        public string dirObjectType { get; }

        public directoryObjectAttribute(string directoryObjectType)
        {
            dirObjectType = directoryObjectType;
        }
    }
}
