/*
 * Lets a caller register rules that relate a source type T to a target type U, stored in
 * dictionaries keyed by predicate expressions over T. conditions keeps pairs of properties: the U
 * property to update and an optional T property that supplies the value. EnumType keeps a file
 * property and an optional folder property to update when an enum-valued member of T matches.
 * SpodStatCruncher adds nothing to the configurator, and property infos are taken from lambda
 * expressions through ParseProperty.
 */
using System.Collections.Generic;
using System;
using System.Linq.Expressions;
using System.Reflection;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByCode;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.DataCollectionManager.SpodStatCruncher
{
    public class SpodStatCruncher<T, U> : SpodStatCruncherConfigurator<T, U>
        where T : class
        where U : class
    {
    }
  
    public class SpodStatCruncherConfigurator<T, U>
         where T : class
         where U : class                       
    {
        public conditions<T, U>                type     = new conditions<T, U>();
        public EnumType<T, U>                  enumType = new EnumType<T, U>();
        public class conditions<T2, T3>
                where T2 : class
                where T3 : class
        {
            /// <summary>
            /// Keys are expression objects, which compare by reference, so registering the same
            /// lambda text twice adds two entries rather than replacing one.
            /// </summary>
            public Dictionary<Expression < Func < T2 , bool > > , KeyValuePair<PropertyInfo , PropertyInfo>>
            boolConditions =
                new Dictionary<Expression < Func < T2 , bool > > , KeyValuePair<PropertyInfo, PropertyInfo>>();

            public void boolType ( Expression < Func < T2 , bool > > when , Expression < Func < T3 , object >> propToUpdate , Expression < Func < T2 , object > >? value = null )
            {
                // When no value selector is given, the pair's Value is null.
                var kv = new KeyValuePair<PropertyInfo, PropertyInfo>( propToUpdate.ParseProperty() , value != null ? value.ParseProperty() : null );
                boolConditions[ when ] = kv;
            }

            public Dictionary<Expression<Func<T2, bool>>, KeyValuePair<PropertyInfo, PropertyInfo>>
                ConditionalChange =
                new Dictionary<Expression<Func<T2, bool>>, KeyValuePair<PropertyInfo, PropertyInfo>>();

            /// <summary>
            /// Same shape as boolType, but stored in ConditionalChange, so readers of the registry
            /// tell the two kinds of rule apart by dictionary.
            /// </summary>
            public void ConditionalChangeInEnumerables(Expression<Func<T2, bool>> when,
                Expression<Func<T3, object>> propToUpdate, Expression<Func<T2, object>>? value = null)
            {
                var kv = new KeyValuePair<PropertyInfo, PropertyInfo>(propToUpdate.ParseProperty(),
                    value != null ? value.ParseProperty() : null);
                ConditionalChange[when] = kv;
            }
        }

        public class EnumType<T2, T3>
            where T2 : class
            where T3 : class
        {
            /// <summary>
            /// Each list holds two entries, the file property first and the folder property second;
            /// the folder entry is null when not given.
            /// </summary>
            public Dictionary<Expression<Func<T2, bool>>, List<PropertyInfo>> enumConditions = new Dictionary<Expression<Func<T2, bool>>, List<PropertyInfo>>();
            public void Equals<V>(System.Func<T2, object> when, V equal, Expression < Func < T3 , object >>  filePropToUpdate, Expression < Func < T3 , object >>? folderPropToUpdate = null, int value = 1)
            {
                // equal is parsed back into V from its text, and the predicate compares the
                // integer from when against what EnumUtil.intEnumParser returns for it. Enum.Parse
                // throws when V is not an enum type.
                object res = Enum.Parse(typeof(V), equal.ToString()!);
                var condi = (Func<T2, bool>)((x) => (int)when(x) == EnumUtil.intEnumParser<V>(equal.ToString(), (V)res));
                enumConditions.Add(condi.toExpression(), new List<PropertyInfo>() { (filePropToUpdate!=null ? filePropToUpdate.ParseProperty() : null)!, (folderPropToUpdate != null ? folderPropToUpdate.ParseProperty(): null)! });
            }

            public void HasFlag<V>(System.Func<T2, object> when, V equal, Expression<Func<T3, object>> filePropToUpdate, Expression<Func<T3, object>>? folderPropToUpdate = null,int value = 1)
            {
                object res = Enum.Parse(typeof(V), equal.ToString()!);
                // The test is a less-than-or-equal comparison of integers: if the parsed integer
                // is 4, a value of 3 matches and 5 does not.
                var condi = (Func<T2, bool>)((x) => (int)when(x) <= EnumUtil.intEnumParser<V>(equal.ToString(), (V)res));
                enumConditions.Add(condi.toExpression(), new List<PropertyInfo>() { (filePropToUpdate != null ? filePropToUpdate.ParseProperty() : null)!, (folderPropToUpdate != null ? folderPropToUpdate.ParseProperty() : null)! });
            }

            public void EqualsAnd<V>(System.Func<T2, object> when, V equal, System.Func<T2, bool> And, Expression<Func<T3, object>> filePropToUpdate, Expression<Func<T3, object>>? folderPropToUpdate = null,int value = 1)
            {
                object res = Enum.Parse(typeof(V), equal.ToString()!);
                // Works like Equals, with the extra predicate And evaluated only when the enum
                // test passes, because && short-circuits.
                var condi = (Func<T2, bool>)((x) => ((int)when(x) == EnumUtil.intEnumParser<V>(equal.ToString(), (V)res)) && And(x)) ;
                enumConditions.Add(condi.toExpression(), new List<PropertyInfo>() { (filePropToUpdate != null ? filePropToUpdate.ParseProperty() : null)!, (folderPropToUpdate != null ? folderPropToUpdate.ParseProperty() : null)! });
            }
        }
    }
}
