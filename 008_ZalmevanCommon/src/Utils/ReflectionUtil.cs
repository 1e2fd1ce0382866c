/*
 * Resolves a property's PropertyInfo by asking NHibernate's "property" accessor for a getter and
 * reading its Property; a null type, an empty name or PropertyNotFoundException all yield null.
 */
using NHibernate;
using NHibernate.Properties;
using System;
using System.Reflection;

namespace Zalmevan.Common.Utils
{
    public class ReflectionUtil
    {
        public static PropertyInfo GetSafeProperty(Type type, string propertyName)
        {
            if (type == null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(propertyName))
            {
                return null;
            }

            try
            {
                var propertyAccessor = PropertyAccessorFactory.GetPropertyAccessor("property");
                // The as cast turns any getter that is not a BasicGetter into null instead of
                // throwing.
                var getter = propertyAccessor.GetGetter(type, propertyName) as BasicPropertyAccessor.BasicGetter;

                return getter?.Property;
            }
            catch (PropertyNotFoundException)
            {
                return null;
            }
        }
    }
}
