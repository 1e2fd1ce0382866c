/*
 * Registry that maps each feature type number to the ISidebarItem instance that checks items of
 * that type.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.ReportBoard.ReportBoardTypes
{
    public abstract class BoardItemAccessChecker
    {
        public static Dictionary<int, ISidebarItem> Items = new Dictionary<int, ISidebarItem>();
        /// <summary>
        /// Builds the registry by reflection: each ISidebarItem implementation is created through
        /// its parameterless constructor and stored under its FeatureType cast to int, and types
        /// reporting 0 are left out. Dictionary.Add throws on a key already present, so a second
        /// call, or two implementations sharing one type, fails.
        /// </summary>
        public static void Initialize()
        {
            var implementationClasses = InterfaceUtil.GetImplementedClasses(typeof(ISidebarItem), null);
            foreach (var classType in implementationClasses)
            {
                var obj = (ISidebarItem)Activator.CreateInstance(classType);
                if (obj.GetFeatureType() != 0)
                    Items.Add((int)obj.GetFeatureType(), obj);
            }
        }
    }
}
