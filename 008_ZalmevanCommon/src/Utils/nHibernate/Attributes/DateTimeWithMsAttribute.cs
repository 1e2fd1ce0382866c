/*
 * Marks a DateTime property to keep milliseconds when the no-milliseconds mapping convention runs.
 */
using System;

namespace Zalmevan.Common.Utils.nHibernate.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public class DateTimeWithMsAttribute : Attribute
{
}
