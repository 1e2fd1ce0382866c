/*
 * Mapping convention that stores DateTime and nullable DateTime properties without milliseconds
 * unless the property carries DateTimeWithMsAttribute; other property types are left untouched.
 */
using Zalmevan.Common.Utils.nHibernate.Attributes;
using NHibernate;
using NHibernate.Mapping.ByCode;
using System;
using System.Reflection;

namespace Zalmevan.Common.Utils.nHibernate.ConventionModelMappers;

public static class DateTimeWithNoMsConventionModelMapper
{
    public static void MapDateTimeWithNoMs(this IPropertyMapper customizer, PropertyPath member)
    {
        if (member.LocalMember.GetPropertyOrFieldType() == typeof(DateTime) ||
            member.LocalMember.GetPropertyOrFieldType() == typeof(DateTime?))
        {
            var withMs = (member.LocalMember.GetCustomAttribute<DateTimeWithMsAttribute>() != null);
            // Only unmarked date properties get the DateTimeNoMs type; marked ones keep the
            // default mapping.
            if (!withMs) customizer.Type(NHibernateUtil.DateTimeNoMs);
        }
    }
}
