/*
 * Collects declarative rules, each pairing a condition on a source entity T with the U properties
 * to change when that condition holds. Map only runs the caller's registration action. Inside that
 * action the caller registers rules through type (boolean predicates, optionally with a source
 * value) and enumType (enum equality or flag tests, optionally with an extra predicate). Every
 * rule stores its predicate as an expression key and its PropertyInfo targets as the value.
 * Nothing here evaluates the rules: the public dictionaries are the state that consumers read.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByCode;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.StatsUpdater
{
    public class StatsUpdaterMapping<T, U> where T : class where U : class
    {
        /// <summary>
        /// Both registries are created per mapping instance, with the nested type parameters bound
        /// to T and U.
        /// </summary>
        public conditions<T, U> type = new conditions<T, U>();
        public EnumType<T, U> enumType = new EnumType<T, U>();

        public void Map(Action action)
        {
            action.Invoke();
        }

        /// <summary>
        /// Dictionary keys are expression objects compared by reference. Adding the same expression
        /// object twice makes Add throw, while two separately written identical lambdas become two
        /// entries.
        /// </summary>
        public class conditions<T2, T3> where T2 : class where T3 : class
        {
            public Dictionary<System.Linq.Expressions.Expression<Func<T2, bool>>, List<PropertyInfo>> boolConditions = new Dictionary<System.Linq.Expressions.Expression<Func<T2, bool>>, List<PropertyInfo>> { };
            public Dictionary<System.Linq.Expressions.Expression<Func<T2, bool>>, PropertyMappingConfig> boolConditionWithValue = new Dictionary<System.Linq.Expressions.Expression<Func<T2, bool>>, PropertyMappingConfig> { };
            public Dictionary<System.Linq.Expressions.Expression<Func<T2, bool>>, PropertyMappingConfig> addConditionalDifference = new Dictionary<System.Linq.Expressions.Expression<Func<T2, bool>>, PropertyMappingConfig> { };

            public void boolType(System.Linq.Expressions.Expression<Func<T2, bool>> when, System.Linq.Expressions.Expression<Func<T3, object>> propToUpdate, System.Linq.Expressions.Expression<Func<T3, object>> folderPropToUpdate = null, int value = 1)
            {
                // The value is always a two-slot list, [target property, folder target property].
                // A slot is null when its selector was omitted, so readers index by position and
                // must check for null.
                boolConditions.Add(when, new List<PropertyInfo> { propToUpdate != null ? propToUpdate.ParseProperty() : null, folderPropToUpdate != null ? folderPropToUpdate.ParseProperty() : null });
            }

            /// <summary>
            /// Also records the T2 property that supplies the value; folderPropToUpdate is left
            /// null.
            /// </summary>
            public void boolTypeWithValue(System.Linq.Expressions.Expression<Func<T2, bool>> when, System.Linq.Expressions.Expression<Func<T3, object>> propToUpdate, System.Linq.Expressions.Expression<Func<T2, object>> propToGetValueFrom = null)
            {
                var PropertyMaps = new PropertyMappingConfig();
                PropertyMaps.propToUpdate = propToUpdate != null ? propToUpdate.ParseProperty() : null;
                PropertyMaps.propertyToGetValue = propToGetValueFrom != null ? propToGetValueFrom.ParseProperty() : null;
                boolConditionWithValue.Add(when, PropertyMaps);
            }

            /// <summary>
            /// Stores the same pair as boolTypeWithValue, but in addConditionalDifference, so each
            /// kind of rule is told apart by the dictionary that holds it.
            /// </summary>
            public void ConditionalDifference(System.Linq.Expressions.Expression<Func<T2, bool>> when, System.Linq.Expressions.Expression<Func<T3, object>> propToUpdate, System.Linq.Expressions.Expression<Func<T2, object>> propToGetValueFrom = null)
            {
                var PropertyMaps = new PropertyMappingConfig();
                PropertyMaps.propToUpdate = propToUpdate != null ? propToUpdate.ParseProperty() : null;
                PropertyMaps.propertyToGetValue = propToGetValueFrom != null ? propToGetValueFrom.ParseProperty() : null;
                addConditionalDifference.Add(when, PropertyMaps);
            }
        }

        /// <summary>
        /// Enum rules take a plain Func selector. Each rule builds a new predicate closure,
        /// converts it with toExpression, and stores it with the same two-slot file/folder list
        /// that boolType uses.
        /// </summary>
        public class EnumType<T2, T3> where T2 : class where T3 : class
        {
            public Dictionary<System.Linq.Expressions.Expression<Func<T2, bool>>, List<PropertyInfo>> enumConditions = new Dictionary<System.Linq.Expressions.Expression<Func<T2, bool>>, List<PropertyInfo>> { };

            public void Equals<V>(Func<T2, object> when, V equal, System.Linq.Expressions.Expression<Func<T3, object>> filePropToUpdate, System.Linq.Expressions.Expression<Func<T3, object>> folderPropToUpdate = null, int value = 1)
            {
                // Enum.Parse throws here if equal's text is not a name or value of V.
                object res = Enum.Parse(typeof(V), equal.ToString());
                // True when the selected value, cast to int, equals the integer
                // EnumUtil.intEnumParser gives for equal. The selector's boxed result must unbox
                // as int, or the cast throws when the rule is evaluated.
                Func<T2, bool> whenExpression = (x) => (int)when(x) == EnumUtil.intEnumParser(equal.ToString(), (V)res);
                enumConditions.Add(whenExpression.toExpression(), new List<PropertyInfo> { filePropToUpdate != null ? filePropToUpdate.ParseProperty() : null, folderPropToUpdate != null ? folderPropToUpdate.ParseProperty() : null });
            }

            public void HasFlag<V>(Func<T2, object> when, V equal, System.Linq.Expressions.Expression<Func<T3, object>> filePropToUpdate, System.Linq.Expressions.Expression<Func<T3, object>> folderPropToUpdate = null, int value = 1) where V : Enum //V must be some Enum type
            {
                // True when every bit of equal is set in the selected value. For example, equal 6
                // matches 7 (7 & 6 = 6) but not 4 (4 & 6 = 4), and an equal of 0 matches every
                // value.
                var resInt = Convert.ToInt32(equal);
                Func<T2, bool> whenExpression = (x) => ((int)when(x) & resInt) == resInt;
                enumConditions.Add(whenExpression.toExpression(), new List<PropertyInfo> { filePropToUpdate != null ? filePropToUpdate.ParseProperty() : null, folderPropToUpdate != null ? folderPropToUpdate.ParseProperty() : null });
            }

            public void EqualsAnd<V>(Func<T2, object> when, V equal, Func<T2, bool> And, System.Linq.Expressions.Expression<Func<T3, object>> filePropToUpdate, System.Linq.Expressions.Expression<Func<T3, object>> folderPropToUpdate = null, int value = 1)
            {
                object res = Enum.Parse(typeof(V), equal.ToString());
                // The And predicate runs only when the enum comparison already holds.
                Func<T2, bool> whenExpression = (x) => (int)when(x) == EnumUtil.intEnumParser(equal.ToString(), (V)res) && And(x);
                enumConditions.Add(whenExpression.toExpression(), new List<PropertyInfo> { filePropToUpdate != null ? filePropToUpdate.ParseProperty() : null, folderPropToUpdate != null ? folderPropToUpdate.ParseProperty() : null });
            }

            public void HasFlagAnd<V>(Func<T2, object> when, V equal, Func<T2, bool> And, System.Linq.Expressions.Expression<Func<T3, object>> filePropToUpdate, System.Linq.Expressions.Expression<Func<T3, object>> folderPropToUpdate = null, int value = 1) where V : Enum
            {
                var resInt = Convert.ToInt32(equal);
                Func<T2, bool> whenExpression = (x) => ((int)(when(x)) & resInt) == resInt && And(x);
                enumConditions.Add(whenExpression.toExpression(), new List<PropertyInfo> { filePropToUpdate != null ? filePropToUpdate.ParseProperty() : null, folderPropToUpdate != null ? folderPropToUpdate.ParseProperty() : null });
            }
        }

        /// <summary>
        /// Holds the target property and, for value rules, the source property read from T2.
        /// </summary>
        public class PropertyMappingConfig
        {
            public PropertyInfo propToUpdate { get; set; }
            public PropertyInfo folderPropToUpdate { get; set; }
            public PropertyInfo propertyToGetValue { get; set; }
        }
    }
}
