/*
 * Rewrites NHibernate criteria so they point at the columns or projections that an
 * AbstractSourceMapper supplies in place of the incoming property names and projections.
 * registerFunctions puts one handler per criterion class name into the shared
 * criterionTransformerFunciton dictionary. Callers look a handler up by the criterion's Type.Name.
 * Each handler reads the criterion's private state by reflection and maps it through the mapper's
 * getALternativeColumn or through RegisterProjectionTransformerFunctions.projectionTransformers.
 * It then builds a criterion of the same kind, while composite criteria call back into the
 * dictionary for their children. Every handler catches its own exceptions and returns a
 * CriterionOutput whose isSucess and alternativeCriteiron tell the caller whether a rewritten
 * criterion exists.
 */
using Zalmevan.Common.Utils.nHibernate;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Engine;
using NHibernate.Engine.Query;
using NHibernate.Engine.Query.Sql;
using NHibernate.Impl;
using NHibernate.SqlCommand;
using NHibernate.Type;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine
{
    /// <summary>
    /// All members are static, so the only state is the shared handler dictionary plus whatever
    /// transformer and mapper each CriterionInput carries in.
    /// </summary>
    public class RegisterCriteironTransformerFunctions
    {
        /// <summary>
        /// Must run before any lookup that relies on these handlers, because
        /// criterionTransformerFunciton is read with the indexer, which throws KeyNotFoundException
        /// for a name that was never registered.
        /// </summary>
        public static void init()
        {
            registerFunctions();
        }
        /// <summary>
        /// NonPublic and IgnoreCase let the GetField and GetProperty calls below reach NHibernate's
        /// private fields by name, whatever the letter case. Public and NonPublic instance flags
        /// also let the subquery constructors be found whichever visibility they have.
        /// </summary>
        public static BindingFlags bindingFlags = BindingFlags.IgnoreCase | BindingFlags.Instance |BindingFlags.Public| BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.GetField | BindingFlags.GetProperty;
        /// <summary>
        /// Holds a reference to the dictionary in Confugirations, not a copy, so whatever
        /// registerFunctions writes here is visible to every caller that dispatches through
        /// Confugirations.criterionTransformerFunciton.
        /// </summary>
        internal static Dictionary<string, Func<CriterionInput, CriterionOutput>> criterionTransformerFunciton = Confugirations.criterionTransformerFunciton;
        /// <summary>
        /// Dictionary keys are plain Type.Name strings, without namespace, and every comparison in
        /// this class is exact. A criterion subclass with its own class name therefore needs its
        /// own entry, or no handler is found for it.
        /// </summary>
        public static class CriterionToBeHandled
        {
            public static string Conjunction = typeof(Conjunction).Name;
            public static string Disjunciton = typeof(Disjunction).Name;
            /// <summary>
            /// Holds the name of EqPropertyExpression, which compares one property with another.
            /// Equality against a constant arrives as SimpleExpression and goes to
            /// SimpleExpressionCriterion.
            /// </summary>
            public static string EqExpression = typeof(EqPropertyExpression).Name;
            public static string GepropertyExpression = typeof(GePropertyExpression).Name;
            public static string GtPropertyExpression = typeof(GtPropertyExpression).Name;
            public static string InExpression = typeof(InExpression).Name;
            public static string IsEmptyExpression = typeof(IsEmptyExpression).Name;
            public static string IsNotEmptyExpression = typeof(IsNotEmptyExpression).Name;
            public static string LePropertyExpression = typeof(LePropertyExpression).Name;
            public static string SimpleExpression = typeof(SimpleExpression).Name;
            public static string LtPropertyExpression = typeof(LtPropertyExpression).Name;
            public static string NotExpression = typeof(NotExpression).Name;
            public static string NotNullExpression = typeof(NotNullExpression).Name;
            public static string NullExpression = typeof(NullExpression).Name;
            public static string NullSubqueryExpression = typeof(NullSubqueryExpression).Name;
            public static string ExistsSubQueryExpression = typeof(ExistsSubqueryExpression).Name;
            public static string SelectSubqueryExpression = typeof(SelectSubqueryExpression).Name;
            public static string PropertySubQueryExpression = typeof(PropertySubqueryExpression).Name;
            public static string SimpleSubqueryExpression = typeof(SimpleSubqueryExpression).Name;
            public static string AndExpression = typeof(AndExpression).Name;
            public static string OrExpresssion = typeof(OrExpression).Name;
            public static string BetweenExpression = typeof(BetweenExpression).Name;
            public static string InsensitiveLikeExpression = typeof(InsensitiveLikeExpression).Name;
            public static string LikeExpression = typeof(LikeExpression).Name;
            public static string NaturalIndentifier = typeof(NaturalIdentifier).Name;
            public static string IndentifierEqExpression = typeof(IdentifierEqExpression).Name;
            public static string SQLCriterion = typeof(SQLCriterion).Name;
        }
        /// <summary>
        /// The indexer overwrites any entry already present, so calling this again registers the
        /// same delegates again. Several types share one handler: Conjunction and Disjunction,
        /// IsEmpty and IsNotEmpty, And and Or. Those handlers branch on the runtime type name. The
        /// four property-comparison types share the handler that reads the PropertyExpression base
        /// class.
        /// </summary>
        public static void registerFunctions()
        {
            criterionTransformerFunciton[CriterionToBeHandled.AndExpression] = LogicalExpressionCriterion;
            criterionTransformerFunciton[CriterionToBeHandled.BetweenExpression] = BetweenExpressionCriterion;
            criterionTransformerFunciton[CriterionToBeHandled.Conjunction] = JunctionCriterion;
            criterionTransformerFunciton[CriterionToBeHandled.Disjunciton] = JunctionCriterion;
            criterionTransformerFunciton[CriterionToBeHandled.EqExpression] = PropertyExpressionCriterion;
            criterionTransformerFunciton[CriterionToBeHandled.ExistsSubQueryExpression] = SubQueryExpression;
            criterionTransformerFunciton[CriterionToBeHandled.GepropertyExpression] = PropertyExpressionCriterion;
            criterionTransformerFunciton[CriterionToBeHandled.GtPropertyExpression] = PropertyExpressionCriterion;
            criterionTransformerFunciton[CriterionToBeHandled.IndentifierEqExpression] = IdentifierExpressionCriterion;
            criterionTransformerFunciton[CriterionToBeHandled.InExpression] = InExpressionCriterion;
            criterionTransformerFunciton[CriterionToBeHandled.InsensitiveLikeExpression] = InsensitiveLikeExpression;
            criterionTransformerFunciton[CriterionToBeHandled.IsEmptyExpression] = AbstractEmptinessExpression;
            criterionTransformerFunciton[CriterionToBeHandled.IsNotEmptyExpression] = AbstractEmptinessExpression;
            criterionTransformerFunciton[CriterionToBeHandled.LePropertyExpression] = PropertyExpressionCriterion;
            criterionTransformerFunciton[CriterionToBeHandled.LikeExpression] = LikeExpression;
            criterionTransformerFunciton[CriterionToBeHandled.LtPropertyExpression] = PropertyExpressionCriterion;
            criterionTransformerFunciton[CriterionToBeHandled.NaturalIndentifier] = NaturalIdentifier;
            criterionTransformerFunciton[CriterionToBeHandled.NotExpression] = NotExpression;
            criterionTransformerFunciton[CriterionToBeHandled.NotNullExpression] = NotNullExpressionCriteiron;
            criterionTransformerFunciton[CriterionToBeHandled.NullExpression] = NullExpressionCriterion;
            criterionTransformerFunciton[CriterionToBeHandled.NullSubqueryExpression] = SubQueryExpression;
            criterionTransformerFunciton[CriterionToBeHandled.OrExpresssion] = LogicalExpressionCriterion;
            criterionTransformerFunciton[CriterionToBeHandled.PropertySubQueryExpression] = propertySubqueryExpressionCriterion;
            criterionTransformerFunciton[CriterionToBeHandled.SelectSubqueryExpression] = SubQueryExpression;
            criterionTransformerFunciton[CriterionToBeHandled.SimpleExpression] = SimpleExpressionCriterion;
            criterionTransformerFunciton[CriterionToBeHandled.SimpleSubqueryExpression] = SubQueryExpression;
        }
        /// <summary>
        /// Rebuilds a Conjunction or Disjunction from whichever children can be rewritten,
        /// dispatching each child through the dictionary by its type name.
        /// </summary>
        public static CriterionOutput JunctionCriterion(CriterionInput criterionInput)
        {
            try
            {
                ICriterion appliedCriteion = criterionInput.criterion;
                int modifiedCount = 0;
                Junction criterion = null;
                // Only an exact Conjunction name gives a Conjunction. Every other type reaching
                // this handler is rebuilt as a Disjunction.
                if (appliedCriteion.GetType().Name.Equals(CriterionToBeHandled.Conjunction))
                    criterion = new Conjunction();
                else
                    criterion = new Disjunction();

                // The child list is the private criteria field declared on Junction, so the read
                // works for both subclasses. A null list skips the loop and leads to the failure
                // result below.
                object junctionClass = typeof(Junction).GetField("criteria", bindingFlags).GetValue(appliedCriteion);
                if (junctionClass != null)
                {
                    IList<ICriterion> criterions = (IList<ICriterion>)junctionClass;
                    foreach (var _criterion in criterions)
                    {
                        string criteriaType = _criterion.GetType().Name;
                        CriterionInput _criterionInput = new CriterionInput { criteriaTransformer = criterionInput.criteriaTransformer, criterion = _criterion };
                        // A child type with no registered handler makes the indexer throw. The
                        // catch then turns the whole junction into a failure, but filters already
                        // added for earlier children stay in criteriaTransformer.filters.
                        CriterionOutput innerCriterionOutput = criterionTransformerFunciton[criteriaType](_criterionInput);
                        // Decided per child and separately from isSucess, so a child that could
                        // not be rewritten can still contribute a filter.
                        if (innerCriterionOutput.canConvertToFilter)
                            criterionInput.criteriaTransformer.filters.Add(ICriteriaTransFormer.getFitlerFromCriterionOutput(innerCriterionOutput));
                        // Children that fail are left out of the rebuilt junction. For example,
                        // Conjunction(A, B) with only A mapped becomes Conjunction(A').
                        if (innerCriterionOutput.isSucess)
                        {
                            modifiedCount++;
                            criterion.Add(innerCriterionOutput.alternativeCriteiron);
                        }

                    }
                }
                // An empty child list, or one where no child converted, gives the default failure
                // output instead of an empty junction.
                if (modifiedCount > 0)
                    return new CriterionOutput { isSucess = true, alternativeCriteiron = criterion,canConvertToFilter = false };

            }
            catch (Exception e)
            {

            }
            // Also the result after any exception. canConvertToFilter is false, so the caller adds
            // no filter for the junction itself.
            return new CriterionOutput { canConvertToFilter = false };
        }
        /// <summary>
        /// Handles comparisons of one property or projection against a value, such as equals or
        /// greater-than, keeping op and value unchanged.
        /// </summary>
        public static CriterionOutput SimpleExpressionCriterion(CriterionInput criteironInput)
        {
            try
            {
                var simpleExpression = (SimpleExpression)(object)criteironInput.criterion;

                // These private fields are read off the runtime type. If a field is missing,
                // GetField returns null, and the following GetValue, cast or ToString throws into
                // the catch below.
                var propertyName = simpleExpression.GetType().GetField("propertyName", bindingFlags).GetValue(simpleExpression);
                var value = simpleExpression.GetType().GetField("value", bindingFlags).GetValue(simpleExpression);
                var ignoreCase = (bool)simpleExpression.GetType().GetField("ignoreCase", bindingFlags).GetValue(simpleExpression);
                var op = (string)simpleExpression.GetType().GetField("op", bindingFlags).GetValue(simpleExpression);
                // When NHibernate returns a projection array, the projection branch is taken and
                // only its first element is used.
                var projections = simpleExpression.GetProjections();
                var abstractSourceMapper = criteironInput.criteriaTransformer.abstractSourceMapper;

                // The filter starts with op and value. The property branch adds the property name,
                // and the projection branch hands the filter to the projection handler to fill in.
                Filter filter = new Filter { @operator = op, value = value };

                if (projections != null)
                {
                    var projection = projections[0];
                    var projectionInput = new ProjectionInput
                    {
                        abstractSourceMapper = abstractSourceMapper,
                        criteriaTransformer = criteironInput.criteriaTransformer,
                        isFromCriteria = true,
                        projection = projection,
                        value = value,
                        filter = filter
                    };
                    // Dispatch is by the projection's type name. A projection type with no
                    // registered transformer throws and ends in the default output.
                    ProjectionOutput projectionOutput = RegisterProjectionTransformerFunctions.projectionTransformers[projection.GetType().Name](projectionInput);

                    // Built before the success check so that a failed projection still reports the
                    // operator, value and names, for use as a filter.
                    CriterionOutput criterionOutput = new CriterionOutput { Operator = op.ToString(), value = value, actualPropertyName = projectionOutput.propertyName, alternativePropertyName = projectionOutput.alternativePropertyName, CriteiornType = simpleExpression.GetType() };
                    if (projectionOutput.isSucess)
                    {
                        // This non-public constructor takes projection, value and op and has no
                        // ignoreCase parameter, so only those three carry over to the rebuilt
                        // criterion.
                        var constructorArg = typeof(SimpleExpression).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, CallingConventions.HasThis, new Type[] { typeof(IProjection), typeof(object), typeof(string) }, null);
                        var _criterion = (ICriterion)constructorArg.Invoke(new object[] { projectionOutput.alternativeProjection, value, op });
                        criterionOutput.isSucess = true;
                        criterionOutput.alternativeCriteiron = _criterion;
                    }
                    return criterionOutput;
                }
                else
                {
                    // Property branch: propertyName is expected to be set here. A null name makes
                    // ToString throw, and the catch returns the default output.
                    filter.propertyName = propertyName.ToString();
                    // The builder calls carry both the value and the filter, so the mapper can
                    // take them into account when it picks a column.
                    var alternativeColumnInput = new AlternativeColumnInput(propertyName.ToString(), AggregationType.Filter, false, true).setValue(value).setFilter(filter);

                    IAlterntiveColumn alternativeColumn = abstractSourceMapper.getALternativeColumn(alternativeColumnInput);
                    if (alternativeColumn != null)
                    {

                        // The public constructor keeps ignoreCase. Only the property name is
                        // replaced by the mapped column name.
                        return new CriterionOutput { alternativeCriteiron = new SimpleExpression(alternativeColumn.getALtenativeColumnName(), value, op, ignoreCase), isSucess = true, Operator = op, alternativePropertyName = alternativeColumn.getALtenativeColumnName(), value = value, actualPropertyName = propertyName.ToString(), CriteiornType = simpleExpression.GetType() };

                    }
                    else
                    {
                        // No mapped column: isSucess stays false, but the names, operator and type
                        // are still reported.
                        return new CriterionOutput { value = value, actualPropertyName = propertyName.ToString(), Operator = op.ToString(), CriteiornType = simpleExpression.GetType() };
                    }

                }

            }
            catch (Exception e)
            {
            }
            // Reached only when an exception was caught above. All fields of this output hold
            // their defaults.
            return new CriterionOutput();

        }
        /// <summary>
        /// Shared by IsEmptyExpression and IsNotEmptyExpression. It maps the collection property
        /// and rebuilds the same check with Restrictions.
        /// </summary>
        public static CriterionOutput AbstractEmptinessExpression(CriterionInput criterionInput)
        {
            try
            {
                var _criterion = criterionInput.criterion;
                var propertyName = _criterion.GetType().GetField("propertyName", bindingFlags).GetValue(_criterion);
                var abstractSourceMapper = criterionInput.criteriaTransformer.abstractSourceMapper;
                
                // The operator text is chosen from the exact type name, so "isempty" goes only
                // with IsEmptyExpression and every other type gets "isnotempty".
                string op = _criterion.GetType().Name.Equals(CriterionToBeHandled.IsEmptyExpression)?"isempty":"isnotempty";
                Filter filter = new Filter { @operator = op, value = "",propertyName = propertyName.ToString() };
                    var alternativeColumnInput = new AlternativeColumnInput(propertyName.ToString(), AggregationType.Filter, false, true);
                // Without a mapped column, control falls through to the default output, so the
                // failure carries no names for a filter.
                IAlterntiveColumn alternativeColumn = abstractSourceMapper.getALternativeColumn(alternativeColumnInput);
                if (alternativeColumn !=null)
                {
                    // The same type-name test picks Restrictions.IsEmpty or
                    // Restrictions.IsNotEmpty, so the rebuilt criterion keeps the sense of the
                    // incoming one.
                    AbstractEmptinessExpression alterantiveCriterion = _criterion.GetType().Name.Equals(CriterionToBeHandled.IsEmptyExpression) ? Restrictions.IsEmpty(alternativeColumn.getALtenativeColumnName()) : Restrictions.IsNotEmpty(alternativeColumn.getALtenativeColumnName());
                    return new CriterionOutput {alternativeCriteiron = alterantiveCriterion, isSucess = true,Operator=op,actualPropertyName = propertyName.ToString(),alternativePropertyName = alternativeColumn.getALtenativeColumnName(),CriteiornType = _criterion.GetType() };
                }
            }
            catch (Exception e)
            {

            }
            return new CriterionOutput();
        }
        /// <summary>
        /// Handles the four property-comparison types registered to it (Eq, Ge, Gt, Le and Lt
        /// PropertyExpression). Each side is either a property name or a projection, which gives
        /// three branches: mixed sides, two projections, or two property names.
        /// </summary>
        public static CriterionOutput PropertyExpressionCriterion(CriterionInput criterionInput)
        {
            try
            {
                var _criterion = criterionInput.criterion;
                // These fields are read through typeof(PropertyExpression), because they live on
                // the shared base class and not on the concrete subclass.
                var lhsPropertyName = typeof(PropertyExpression).GetField("_lhsPropertyName", bindingFlags).GetValue(_criterion);
                var rhsPropertyName = typeof(PropertyExpression).GetField("_rhsPropertyName", bindingFlags).GetValue(_criterion);
                var _lhsProjection = typeof(PropertyExpression).GetField("_lhsProjection", bindingFlags).GetValue(_criterion);
                var _rhsProjection = typeof(PropertyExpression).GetField("_rhsProjection", bindingFlags).GetValue(_criterion);
                // Op is a property on the concrete type, read through reflection. Its text, such
                // as "=", becomes the filter's operator.
                var op = _criterion.GetType().GetProperty("Op", bindingFlags).GetValue(_criterion);
                Filter filter = new Filter { @operator = op.ToString() };
                var abstractSourceMapper = criterionInput.criteriaTransformer.abstractSourceMapper;
                // Mixed branch. One side is a projection and the other a property name, in either
                // order. Example: _lhsProjection P with _rhsPropertyName "b" gives lhsProjectionn
                // P and lhsPropertyn "b".
                if ((_lhsProjection != null && rhsPropertyName != null) || (_rhsProjection != null && lhsPropertyName != null))
                {
                    IProjection lhsProjectionn = (IProjection)((_lhsProjection != null) ? _lhsProjection : _rhsProjection);
                    // The right-hand property name wins when both are set. In this branch only one
                    // of the two names is non-null for the side that is not a projection.
                    string lhsPropertyn = ((rhsPropertyName != null) ? rhsPropertyName : lhsPropertyName).ToString();
                    var lhsInput = new ProjectionInput { abstractSourceMapper = abstractSourceMapper, criteriaTransformer = criterionInput.criteriaTransformer, isFromCriteria = true, projection = lhsProjectionn,filter=filter };
                    // The projection side is mapped through the projection transformers and the
                    // property side through the mapper. Both must succeed to build a rewritten
                    // criterion.
                    var lhsOuput = RegisterProjectionTransformerFunctions.projectionTransformers[lhsProjectionn.GetType().Name](lhsInput);
                    filter.propertyName = lhsPropertyn;
                    var _alternativeInput = new AlternativeColumnInput(lhsPropertyn,AggregationType.Filter,false,true).setFilter(filter);
                    var rightAlternativeColumn = abstractSourceMapper.getALternativeColumn(_alternativeInput);
                    if(lhsOuput.isSucess && rightAlternativeColumn!=null)
                    {
                        var alternativeProjection = lhsOuput.alternativeProjection;
                        var rhsPropert = rightAlternativeColumn.getALtenativeColumnName();

                        // Keeps each side where it was. With the example above, rhsPropertyName is
                        // non-null, so the result is built as (P', mapped "b"). With the
                        // projection on the right instead, it is built as (mapped property, P').
                        PropertyExpression alternativeCriteiron = (rhsPropertyName != null) ? getPropertyExperssionObject(_criterion.GetType(), alternativeProjection, rhsPropert) : getPropertyExperssionObject(_criterion.GetType(), rhsPropert, alternativeProjection);
                        // The value list is ordered: property name, projection's property name,
                        // mapped column, projection's alternative name.
                        CriterionOutput criterionOutput = new CriterionOutput { isSucess = true, alternativeCriteiron = alternativeCriteiron,actualPropertyName = lhsPropertyn,alternativePropertyName = rhsPropert,Operator=op.ToString(),value=new List<string> { lhsPropertyn, lhsOuput.propertyName, rightAlternativeColumn.getALtenativeColumnName(), lhsOuput.alternativePropertyName},CriteiornType = _criterion.GetType() };
                        return criterionOutput;
                    }
                    else
                        return new CriterionOutput {value=new List<string> { lhsPropertyn.ToString()},Operator=op.ToString(),CriteiornType = _criterion.GetType()};


                }
                else if (_lhsProjection != null && _rhsProjection != null)
                {
                    // Both sides are projections. Each is sent through the projection transformers
                    // in turn: left on the first pass, right on the second.
                    var lhsProjection = (IProjection)_lhsProjection;
                    var rhsProjection = (IProjection)_rhsProjection;
                    int loopCount = 0;
                    var projection = lhsProjection;
                    List<IProjection> projections = new List<IProjection>();
                    List<string> propertyNames = new List<string>();
                    List<string> alternativeNames = new List<string>();
                    // Exactly two passes. projection is switched to the right-hand side at the end
                    // of the first pass.
                    while (loopCount < 2)
                    {
                        ProjectionInput projectionInput = new ProjectionInput { abstractSourceMapper = abstractSourceMapper, criteriaTransformer = criterionInput.criteriaTransformer, isFromCriteria = true, projection = projection};
                        ProjectionOutput pOutput = RegisterProjectionTransformerFunctions.projectionTransformers[projection.GetType().Name](projectionInput);
                        // Property names are collected on every pass, but alternatives only on
                        // success. A list count of 2 therefore means both projections converted.
                        propertyNames.Add(pOutput.propertyName);
                        if (pOutput.isSucess)
                        {
                            projections.Add(pOutput.alternativeProjection);
                            alternativeNames.Add(pOutput.alternativePropertyName);
                        }
                        projection = rhsProjection;
                        loopCount++;
                    }
                    // Both projections converted, so the rewritten criterion compares the two
                    // alternative projections in the same left-to-right order.
                    if (projections.Count == 2)
                    {
                        PropertyExpression alternativeCriteiron = getPropertyExperssionObject(_criterion.GetType(), projections[0], projections[1]);
                        CriterionOutput criterionOutput = new CriterionOutput { isSucess = true, alternativeCriteiron = alternativeCriteiron,value=new List<string> { propertyNames[0], propertyNames[1], alternativeNames[0], alternativeNames[1]},CriteiornType = _criterion.GetType() };
                        return criterionOutput;
                    }
                    else
                        return new CriterionOutput { value = propertyNames, Operator = op.ToString(),CriteiornType = _criterion.GetType() };
                }
                else
                {
                    // Two property names. Both are cast to string, so a non-string field value
                    // throws into the catch.
                    string rhsProperty = (string)rhsPropertyName;
                    string lhsProperty = (string)lhsPropertyName;
                    string _property = lhsProperty;
                    int loopCount = 0;
                    List<string> alternativeNames = new List<string>();
                    // Looks up the left name on the first pass and the right name on the second. A
                    // missing mapping simply adds nothing to alternativeNames.
                    while (loopCount < 2)
                    {
                        var _alternativeInput = new AlternativeColumnInput(_property, AggregationType.Filter, false, true);
                        var _alternativeColumn = abstractSourceMapper.getALternativeColumn(_alternativeInput);
                        if(_alternativeColumn != null)
                        {
                            alternativeNames.Add(_alternativeColumn.getALtenativeColumnName());
                        }
                        _property = rhsProperty;
                        loopCount++;
                    }
                    // Two entries means both sides mapped, and index 0 is always the left side
                    // because it is looked up first.
                    if (alternativeNames.Count == 2)
                    {
                        PropertyExpression alternativeCriteiron = getPropertyExperssionObject(_criterion.GetType(), alternativeNames[0], alternativeNames[1]);
                        // Here the value list starts with the right-hand name. With lhs "a" → "A"
                        // and rhs "b" → "B" it is ["b", "a", "A", "B"].
                        CriterionOutput criterionOutput = new CriterionOutput { isSucess = true, alternativeCriteiron = alternativeCriteiron,Operator=op.ToString(),value=new List<string> { rhsProperty, lhsProperty, alternativeNames[0], alternativeNames[1]},CriteiornType=_criterion.GetType()};
                        return criterionOutput;
                    }
                    else
                        return new CriterionOutput {Operator=op.ToString(),value=new List<string> { rhsProperty, lhsProperty},CriteiornType=_criterion.GetType()};
                }
            }
            catch (Exception e)
            {

            }
            // Only reached after an exception, such as a missing field or constructor.
            return new CriterionOutput();
        }
        /// <summary>
        /// Handles InExpression on a plain property or on a projection, keeping the value array
        /// unchanged.
        /// </summary>
        public static CriterionOutput InExpressionCriterion(CriterionInput criterionInput)
        {
            try
            {
                var _criterion = (InExpression)(object)criterionInput.criterion;
                var projections = _criterion.GetProjections();
                var propertyName = _criterion.GetType().GetField("_propertyName", bindingFlags).GetValue(_criterion);
                // The private value array is cast to object[]. It is passed unchanged into the
                // filter and into any rebuilt InExpression.
                var values = (object[])_criterion.GetType().GetField("_values", bindingFlags).GetValue(_criterion);

                var abstractSourceMapper = criterionInput.criteriaTransformer.abstractSourceMapper;
                // When NotExpression dispatches here it sets @operator to "not", and that becomes
                // the filter operator. On direct dispatch @operator is null and the operator
                // defaults to "in".
                Filter filter = new Filter { @operator = criterionInput.@operator ?? "in", value = values };

                // A non-null property name selects the column path. Otherwise the first projection
                // from GetProjections is used.
                if (propertyName!=null)
                {
                    filter.propertyName = propertyName.ToString();
                    var _alternativeColumnInput = new AlternativeColumnInput(propertyName.ToString(), AggregationType.Filter, false, true) { filter = filter };
                    var _alternativeColumn = abstractSourceMapper.getALternativeColumn(_alternativeColumnInput);
                    // No mapped column: the output reports "in" and the values, but no rewritten
                    // criterion.
                    if(_alternativeColumn == null)
                        return new CriterionOutput { Operator = "in", value = values, CriteiornType = _criterion.GetType(), actualPropertyName = propertyName.ToString()  };
                    else
                        return new CriterionOutput { isSucess = true, alternativeCriteiron = new InExpression(_alternativeColumn.getALtenativeColumnName(), values), value = values, Operator = "in", CriteiornType = _criterion.GetType(), alternativePropertyName = _alternativeColumn.getALtenativeColumnName(),actualPropertyName = propertyName.ToString() };

                }
                else
                {
                    // Projection path. Only the first element is used, and a null or empty
                    // projection array throws into the catch.
                    var projection = projections[0];
                    var projectionInput = new ProjectionInput
                    {
                        abstractSourceMapper = abstractSourceMapper,
                        criteriaTransformer = criterionInput.criteriaTransformer,
                        isFromCriteria = true,
                        projection = projection,
                        filter = filter
                    };
                    ProjectionOutput projectionOutput = RegisterProjectionTransformerFunctions.projectionTransformers[projection.GetType().Name](projectionInput);
                    // Failure still reports the projection's property name and the values, so a
                    // filter can be built from them.
                    if (!projectionOutput.isSucess)
                        return new CriterionOutput { actualPropertyName = projectionOutput.propertyName, CriteiornType = _criterion.GetType(), Operator = "in", value = values };

                    // The rewritten criterion applies the same values to the projection the
                    // transformer supplied.
                    return new CriterionOutput { alternativeCriteiron = new InExpression(projectionOutput.alternativeProjection, values), isSucess = true, Operator = "in", value = values, CriteiornType = _criterion.GetType(), actualPropertyName = projectionOutput.propertyName, alternativePropertyName = projectionOutput.alternativePropertyName };

                }

            }
            catch (Exception e)
            {
            }
            return new CriterionOutput();
        }
        /// <summary>
        /// Unwraps the inner criterion, rewrites it through the dictionary, and wraps the result in
        /// a new NotExpression.
        /// </summary>
        public static CriterionOutput NotExpression(CriterionInput criterionInput)
        {
            try
            {
                var _criterion = (NotExpression)(object)criterionInput.criterion;
                // The inner criterion is the private _criterion field. A null there makes the
                // type-name lookup below throw, and the catch returns the default output.
                var criterionn = (ICriterion)_criterion.GetType().GetField("_criterion", bindingFlags).GetValue(_criterion);

                // Passes "not" as @operator so that inner handlers which read it (In, Null, Like)
                // can mark their filters as negated. The value is passed through from this input.
                CriterionInput _criterionInput = new CriterionInput { criteriaTransformer = criterionInput.criteriaTransformer, criterion = criterionn, value = criterionInput.value, @operator = "not" };
                // Dispatch is by the inner type's name. An inner type without a handler throws
                // into the catch.
                var ouput = criterionTransformerFunciton[criterionn.GetType().Name](_criterionInput);
                if (ouput.isSucess)
                {
                    // The negation is added only around a successfully rewritten inner criterion.
                    var notExpression = new NotExpression(ouput.alternativeCriteiron);
                    // The reported operator is prefixed. For example, "in" gives "notin", and the
                    // "null" reported by NullExpressionCriterion gives "notnull".
                    return new CriterionOutput { isSucess = true, alternativeCriteiron = notExpression, Operator = "not"+ouput.Operator, CriteiornType = _criterion.GetType(), value = ouput.value, alternativePropertyName = ouput.alternativePropertyName, actualPropertyName = ouput.actualPropertyName };
                }
                else
                    return new CriterionOutput
                    {
                        Operator = "not" + ouput.Operator,CriteiornType = _criterion.GetType(), actualPropertyName = ouput.actualPropertyName, value = ouput.value
                    };


            }
            catch (Exception e)
            {

            }
            return new CriterionOutput();
        }
        /// <summary>
        /// Handles NotNullExpression on a property or a projection, mapping the target and
        /// rebuilding the same check.
        /// </summary>
        public static CriterionOutput NotNullExpressionCriteiron(CriterionInput criterionInput)
        {
            try
            {
                var _criterion = (NotNullExpression)(object)criterionInput.criterion;
                // A null _propertyName field value means the criterion is projection-based, which
                // selects the branch below.
                var propertyName = _criterion.GetType().GetField("_propertyName", bindingFlags).GetValue(_criterion);
                var projections = _criterion.GetProjections();
                var abstractMapper = criterionInput.criteriaTransformer.abstractSourceMapper;
                Filter filter = new Filter { @operator = "notnull",value="" };

                if (propertyName != null)
                {
                    filter.propertyName = propertyName.ToString();
                    // The helper turns any exception from the mapper into null, so a lookup that
                    // threw is treated here the same as a property with no mapping.
                    IAlterntiveColumn alterntiveColumn = getALternativeColumn(abstractMapper, propertyName.ToString());
                    if (alterntiveColumn == null)
                        return new CriterionOutput { CriteiornType = _criterion.GetType(), Operator = "notnull", actualPropertyName = propertyName.ToString() };
                    else
                        return new CriterionOutput { isSucess = true, alternativeCriteiron = new NotNullExpression(alterntiveColumn.getALtenativeColumnName()), actualPropertyName = propertyName.ToString(), alternativePropertyName = alterntiveColumn.getALtenativeColumnName() };
                }
                else
                {
                    // Only the first projection is mapped. The filter with operator "notnull" is
                    // passed to the projection handler.
                    var projection = projections[0];
                    var projectionOutput = getAlternativeProjection(projection, criterionInput,filter);
                    if (!projectionOutput.isSucess)
                        return new CriterionOutput { CriteiornType = _criterion.GetType(), actualPropertyName = projectionOutput.propertyName, Operator = "notnull"};
                    return new CriterionOutput { alternativeCriteiron = new NotNullExpression(projectionOutput.alternativeProjection), isSucess = true, CriteiornType = _criterion.GetType(), Operator = "notnull", actualPropertyName = projectionOutput.propertyName, alternativePropertyName = projectionOutput.alternativePropertyName };

                }
            }
            catch (Exception e)
            {

            }
            return new CriterionOutput();
        }
        /// <summary>
        /// Handles NullExpression on a property or a projection, in the same way as the not-null
        /// handler.
        /// </summary>
        public static CriterionOutput NullExpressionCriterion(CriterionInput criterionInput)
        {
            try
            {
                var _criterion = (NullExpression)(object)criterionInput.criterion;
                var propertyName = _criterion.GetType().GetField("_propertyName", bindingFlags).GetValue(_criterion);
                var projections = _criterion.GetProjections();
                var abstractSourceMapper = criterionInput.criteriaTransformer.abstractSourceMapper;
                // Takes "not" from NotExpression when wrapped. Otherwise the filter operator is
                // "null".
                Filter filter = new Filter { @operator = criterionInput.@operator ?? "null" ,value=""};
                if (propertyName != null)
                {
                    filter.propertyName = propertyName.ToString();
                    // Unlike the not-null handler, this passes the filter to the mapper lookup.
                    IAlterntiveColumn alterntiveColumn = getALternativeColumn(abstractSourceMapper, propertyName.ToString(),filter);
                    if (alterntiveColumn == null)
                        return new CriterionOutput { actualPropertyName = propertyName.ToString(), CriteiornType = _criterion.GetType(), Operator = "null" };
                    else
                        return new CriterionOutput { isSucess = true, alternativeCriteiron = new NullExpression(alterntiveColumn.getALtenativeColumnName()), CriteiornType = _criterion.GetType(), Operator = "null", alternativePropertyName = alterntiveColumn.getALtenativeColumnName() };
                }
                else
                {
                    // Projection branch. Only the first projection is used, and a null or empty
                    // array throws into the catch.
                    var projection = projections[0];
                    var projectionOutput = getAlternativeProjection(projection, criterionInput,filter);
                    if (!projectionOutput.isSucess)
                        return new CriterionOutput { actualPropertyName = projectionOutput.propertyName, Operator = "null", CriteiornType = _criterion.GetType() };

                    // The rewritten criterion checks the alternative projection for null, and the
                    // output reports both names.
                    return new CriterionOutput { alternativeCriteiron = new NullExpression(projectionOutput.alternativeProjection), isSucess = true,alternativePropertyName = projectionOutput.alternativePropertyName ,actualPropertyName = projectionOutput.propertyName,Operator = "null"};
                }
            }
            catch (Exception e)
            {
            }
            return new CriterionOutput();
        }
        /// <summary>
        /// Shared by the Exists, Select, Null and Simple subquery types. It rebuilds the same
        /// subquery kind around a possibly rewritten inner criteria.
        /// </summary>
        public static CriterionOutput SubQueryExpression(CriterionInput criterionInput)
        {
            try
            {
                SubqueryExpression subqueryExpression = (SubqueryExpression)(object)criterionInput.criterion;
                // criteriaImpl, quantifier and op are private fields of the SubqueryExpression
                // base class, so every handled subtype is read in the same way.
                CriteriaImpl _criteriaImpl = (CriteriaImpl)typeof(SubqueryExpression).GetField("criteriaImpl", bindingFlags).GetValue(subqueryExpression);
                var quantifier = typeof(SubqueryExpression).GetField("quantifier", bindingFlags).GetValue(subqueryExpression);
                var op = typeof(SubqueryExpression).GetField("op", bindingFlags).GetValue(subqueryExpression);

                // By default the inner criteria is only rewrapped, unchanged, as a detached
                // criteria.
                var _detachedCriteria = new Zalmevan.ProductCore.Persistence.Extensions.Paging.ConvertedDetachedCriteria(_criteriaImpl);
                // When the subquery queries the same entity type that the mapper maps, its inner
                // criteria is rewritten as well, so property names inside the subquery are mapped
                // too.
                if (_criteriaImpl.GetRootEntityTypeIfAvailable().Equals(criterionInput.criteriaTransformer.abstractSourceMapper.getSourceType()))
                {
                    // Recursion into the whole criteria transformer. The result is cast back to
                    // CriteriaImpl, so the call must return that concrete type or the cast throws
                    // into the catch.
                    _criteriaImpl = (CriteriaImpl)(object)ICriteriaTransFormer.getTranformedCriteria(_criteriaImpl, true);
                    _detachedCriteria = new ConvertedDetachedCriteria(_criteriaImpl);
                }
                // The constructor is chosen by exact type name, because each subquery subtype
                // takes different arguments.
                string criteriaType = criterionInput.criterion.GetType().Name;
                ConstructorInfo constructor = null; object[] parameters = null;

                if (criteriaType.Equals(CriterionToBeHandled.ExistsSubQueryExpression))
                {
                    // This lookup uses only non-public instance constructors, while the other
                    // branches use bindingFlags, which allow both public and non-public.
                    constructor = criterionInput.criterion.GetType().GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, CallingConventions.HasThis, new Type[] { typeof(string), typeof(DetachedCriteria) }, null);
                    parameters = new object[] { quantifier, _detachedCriteria };
                }
                else if (criteriaType.Equals(CriterionToBeHandled.SelectSubqueryExpression))
                {
                    // The select subquery constructor takes only the detached criteria, so
                    // quantifier and op are not passed on.
                    constructor = criterionInput.criterion.GetType().GetConstructor(bindingFlags, null, CallingConventions.HasThis, new Type[] { typeof(DetachedCriteria) }, null);
                    parameters = new object[] { _detachedCriteria };
                }
                else if (criteriaType.Equals(CriterionToBeHandled.NullSubqueryExpression))
                {
                    constructor = criterionInput.criterion.GetType().GetConstructor(bindingFlags, null, CallingConventions.HasThis, new Type[] { typeof(string), typeof(DetachedCriteria) }, null);
                    // quantifier is converted with ToString here, so a null quantifier throws into
                    // the catch.
                    parameters = new object[] { quantifier.ToString(), _detachedCriteria };
                }
                else if (criteriaType.Equals(CriterionToBeHandled.SimpleSubqueryExpression))
                {
                    // The compared value is read only for the simple subquery, whose constructor
                    // takes value, op, quantifier and the detached criteria, in that order.
                    var _value = typeof(SubqueryExpression).GetField("value", bindingFlags).GetValue(subqueryExpression);
                    constructor = criterionInput.criterion.GetType().GetConstructor(bindingFlags, null, CallingConventions.HasThis, new Type[] { typeof(object), typeof(string), typeof(string), typeof(DetachedCriteria) }, null);
                    parameters = new object[] { _value, op, quantifier, _detachedCriteria};
                }
                // If no branch matched or the signature lookup found nothing, constructor is null
                // and Invoke throws, which leads to the default output.
                var criterion = (ICriterion)constructor.Invoke(parameters);
                // Both property name fields hold the subquery type name (for example
                // "ExistsSubqueryExpression"), and value holds the Type of the inner criteria, not
                // a query value.
                return new CriterionOutput { alternativeCriteiron = criterion, isSucess = true, actualPropertyName = ((ICriterion)criterionInput.criterion).GetType().Name, value = _criteriaImpl.GetType(), Operator = op.ToString(),CriteiornType = ((ICriterion)criterionInput.criterion).GetType(),alternativePropertyName = ((ICriterion)criterionInput.criterion).GetType().Name};
            }
            catch (Exception e)
            {
            }
            return new CriterionOutput();


        }
        /// <summary>
        /// Handles PropertySubqueryExpression. The property on the outer side is mapped through the
        /// mapper, and the subquery is rewritten when it queries the mapped entity.
        /// </summary>
        public static CriterionOutput propertySubqueryExpressionCriterion(CriterionInput criterionInput)
        {
            try
            {
                SubqueryExpression subqueryExpression = (SubqueryExpression)(object)criterionInput.criterion;
                CriteriaImpl _criteriaImpl = (CriteriaImpl)typeof(SubqueryExpression).GetField("criteriaImpl", bindingFlags).GetValue(subqueryExpression);

                var quantifier = typeof(SubqueryExpression).GetField("quantifier", bindingFlags).GetValue(subqueryExpression);
                var op = typeof(SubqueryExpression).GetField("op", bindingFlags).GetValue(subqueryExpression);
                var _detachedCriteria = new Zalmevan.ProductCore.Persistence.Extensions.Paging.ConvertedDetachedCriteria(_criteriaImpl);
                // propertyName is declared on PropertySubqueryExpression itself, so it is read
                // through that type. A null value throws on ToString in the next line.
                var propertyName = typeof(PropertySubqueryExpression).GetField("propertyName", bindingFlags).GetValue(subqueryExpression);

                AlternativeColumnInput alternativeInput = new AlternativeColumnInput(propertyName.ToString(), AggregationType.Filter, false, true);
                // The mapping is looked up before the subquery is rewritten, so its result does
                // not depend on that rewrite.
                IAlterntiveColumn filterColumn = criterionInput.criteriaTransformer.abstractSourceMapper.getALternativeColumn(alternativeInput);
                // Same rule as in SubQueryExpression: only a subquery on the mapped source type is
                // itself rewritten.
                if (_criteriaImpl.GetRootEntityTypeIfAvailable().Equals(criterionInput.criteriaTransformer.abstractSourceMapper.getSourceType()))
                {
                    _criteriaImpl = (CriteriaImpl)(object)ICriteriaTransFormer.getTranformedCriteria(_criteriaImpl, true);
                    _detachedCriteria = new ConvertedDetachedCriteria(_criteriaImpl);
                }
                // The filter records the criterion type, operator and property name, with the
                // inner criteria's Type as its value.
                Filter filter = new Filter { propertyName = propertyName.ToString(), criterionType = criterionInput.criterion.GetType(),@operator = op.ToString(),value = _criteriaImpl.GetType()};

                if (filterColumn !=null)
                {
                    string propertyNameAlternative = filterColumn.getALtenativeColumnName();
                    // The constructor takes property name, op, quantifier and detached criteria.
                    // The mapped column takes the place of the incoming property.
                    ConstructorInfo constructor = typeof(PropertySubqueryExpression).GetConstructor(bindingFlags, null, CallingConventions.HasThis, new Type[] { typeof(string),typeof(string), typeof(string), typeof(DetachedCriteria) }, null);
                    var alternativeCriterion = (ICriterion)constructor.Invoke(new object[] { filterColumn.getALtenativeColumnName(),op,quantifier, _detachedCriteria });
                    filter.altenativePropertyName = propertyNameAlternative;
                    // value here is the subquery's root entity type, while the failure path
                    // reports that same value together with the criterion type.
                    return new CriterionOutput { alternativeCriteiron = alternativeCriterion ,isSucess = true,actualPropertyName = propertyName.ToString(),alternativePropertyName = propertyNameAlternative,value = _criteriaImpl.GetRootEntityTypeIfAvailable(), Operator = op.ToString()};
                }
                else
                    return new CriterionOutput { isSucess = false, actualPropertyName = propertyName.ToString(), value = _criteriaImpl.GetRootEntityTypeIfAvailable(), Operator = op.ToString(),CriteiornType = criterionInput.criterion.GetType()};


            }
            catch (Exception e)
            {

            }
            return new CriterionOutput();

        }
        /// <summary>
        /// Handles AndExpression and OrExpression. Both sides are rewritten through the dictionary,
        /// and the two results are joined with the same operator.
        /// </summary>
        public static CriterionOutput LogicalExpressionCriterion(CriterionInput criterionInput)
        {
            try
            {
                LogicalExpression _criterion = (LogicalExpression)(object)criterionInput.criterion;
                // _lhs and _rhs are private fields on the LogicalExpression base class. A null
                // side throws on GetType in the lookup below and ends in the default output.
                var lhsCriterion = (ICriterion)typeof(LogicalExpression).GetField("_lhs", bindingFlags).GetValue(_criterion);
                var rhsCriterion = (ICriterion)typeof(LogicalExpression).GetField("_rhs", bindingFlags).GetValue(_criterion);

                // One input object is reused for both sides, with only criterion swapped.
                // @operator stays null, so a "not" from an outer NotExpression is not passed down
                // to the sides.
                CriterionInput criterionInputMod = new CriterionInput { criteriaTransformer = criterionInput.criteriaTransformer };

                criterionInputMod.criterion = lhsCriterion;
                CriterionOutput lhsCriterionOutput = criterionTransformerFunciton[lhsCriterion.GetType().Name](criterionInputMod);
                criterionInputMod.criterion = rhsCriterion;
                CriterionOutput rhsCriterionOutput = criterionTransformerFunciton[rhsCriterion.GetType().Name](criterionInputMod);

                // Neither side converted, so nothing is rebuilt and no filters are added.
                if (!lhsCriterionOutput.isSucess && !rhsCriterionOutput.isSucess)
                    return new CriterionOutput { };
                // Trace: both succeed gives rhsICriterion = lhs result and lhsICriterion = rhs
                // result. If only one side succeeds, both variables end up holding that side's
                // criterion, so the rebuilt expression combines that criterion with itself.
                var lhsICriterion = rhsCriterionOutput.alternativeCriteiron;
                var rhsICriterion = lhsCriterionOutput.alternativeCriteiron;
                if (!lhsCriterionOutput.isSucess)
                    rhsICriterion = rhsCriterionOutput.alternativeCriteiron;
                if (!rhsCriterionOutput.isSucess)
                    lhsICriterion = lhsCriterionOutput.alternativeCriteiron;

                // Both outputs become filters whether or not each side converted.
                criterionInput.criteriaTransformer.filters.Add(ICriteriaTransFormer.getFitlerFromCriterionOutput(lhsCriterionOutput));
                criterionInput.criteriaTransformer.filters.Add(ICriteriaTransFormer.getFitlerFromCriterionOutput(rhsCriterionOutput));

                // Arguments are passed as (rhsICriterion, lhsICriterion). Because of the swap
                // above, this keeps the left-to-right order when both sides converted.
                ICriterion alternativeCriteiron = (criterionInput.criterion.GetType().Name.Equals(CriterionToBeHandled.OrExpresssion) ? new OrExpression(rhsICriterion, lhsICriterion) : new AndExpression(rhsICriterion, lhsICriterion));

                // canConvertToFilter is false, because the sides have already been added as
                // filters separately.
                return new CriterionOutput { alternativeCriteiron = alternativeCriteiron,isSucess = true,canConvertToFilter = false};
            }
            catch(Exception e)
            {

            }
            return new CriterionOutput();
        }
        /// <summary>
        /// Handles BetweenExpression on a property or a projection, keeping both bounds.
        /// </summary>
        public static CriterionOutput BetweenExpressionCriterion(CriterionInput criterionInput)
        {
            try
            {
                var _criterion = (BetweenExpression)(object)criterionInput.criterion;
                // _lhs is the lower bound and _hi the upper. Either being null makes the ToString
                // calls below throw into the catch.
                var lhs = typeof(BetweenExpression).GetField("_lhs", bindingFlags).GetValue(_criterion);
                var hi = typeof(BetweenExpression).GetField("_hi", bindingFlags).GetValue(_criterion);
                var projection = typeof(BetweenExpression).GetField("_projection", bindingFlags).GetValue(_criterion);
                var propertyName = typeof(BetweenExpression).GetField("_propertyName", bindingFlags).GetValue(_criterion);

                // The filter value is the two bounds' text joined with no separator. For example,
                // 1 and 10 give "110".
                Filter filter = new Filter { @operator = "between", value = lhs.ToString() + hi.ToString() };

                if (projection == null)
                {
                        var abstractSourceMapper = criterionInput.criteriaTransformer.abstractSourceMapper;
                        // Only the lower bound is passed as the value for the column lookup, along
                        // with the filter.
                        var _alternativeColumnInput = new AlternativeColumnInput(propertyName.ToString(), AggregationType.Filter, false, true).setValue(lhs).setFilter(filter);
                        var _alternativeColumn = abstractSourceMapper.getALternativeColumn(_alternativeColumnInput);
                        
                        if (_alternativeColumn != null)
                        {
                            // The rebuilt criterion keeps both bounds and changes only the
                            // property name.
                            BetweenExpression alternativeCriteiron = new BetweenExpression(_alternativeColumn.getALtenativeColumnName(), lhs, hi);
                            return new CriterionOutput { alternativeCriteiron = alternativeCriteiron, isSucess = true,CriteiornType = _criterion.GetType(),actualPropertyName = propertyName.ToString(), Operator = "between",alternativePropertyName = _alternativeColumn.getALtenativeColumnName(),value = lhs.ToString()+hi.ToString() };
                        }
                        else
                            return new CriterionOutput { Operator = "between", value = lhs.ToString() + hi.ToString(),actualPropertyName = propertyName.ToString(),CriteiornType =_criterion.GetType()};

                }
                else
                {
                    var projectionInput = new ProjectionInput
                    {
                        criteriaTransformer = criterionInput.criteriaTransformer,
                        abstractSourceMapper = criterionInput.criteriaTransformer.abstractSourceMapper,
                        isFromCriteria = true,
                        projection = (IProjection)projection,
                        filter = filter
                    };
                    // Projection branch: the projection is mapped through its type's transformer,
                    // and a missing transformer throws into the catch.
                    ProjectionOutput projectionOutput = RegisterProjectionTransformerFunctions.projectionTransformers[((IProjection)projection).GetType().Name](projectionInput);
                    if (projectionOutput.isSucess)
                    {
                        var alternativeCriteiron = new BetweenExpression(projectionOutput.alternativeProjection, lhs, hi);
                        return new CriterionOutput { alternativeCriteiron = alternativeCriteiron, isSucess = true, actualPropertyName = projectionOutput.propertyName, alternativePropertyName = projectionOutput.alternativePropertyName, Operator = "between" };
                    }
                    else
                        return new CriterionOutput { Operator = "between",value = lhs.ToString() + hi.ToString(),actualPropertyName = projectionOutput.propertyName,CriteiornType = _criterion.GetType()};
                }

            }
            catch(Exception e)
            {

            }
            return new CriterionOutput();
        }
        /// <summary>
        /// Handles InsensitiveLikeExpression, mapping the property or projection and keeping the
        /// match value.
        /// </summary>
        public static CriterionOutput InsensitiveLikeExpression(CriterionInput criterionInput)
        {
            try
            {
                var _criterion = (InsensitiveLikeExpression)(object)criterionInput.criterion;
                // The value read here is the stored pattern. It is passed on unchanged, so any
                // wildcards already in it are kept.
                var propertyName = typeof(InsensitiveLikeExpression).GetField("propertyName", bindingFlags).GetValue(_criterion);
                var value = typeof(InsensitiveLikeExpression).GetField("value", bindingFlags).GetValue(_criterion);
                var projection = typeof(InsensitiveLikeExpression).GetField("projection", bindingFlags).GetValue(_criterion);
                Filter filter = new Filter { @operator = "ilike", value = value };

                if (projection == null)
                {
                    filter.propertyName = propertyName != null ? propertyName.ToString() : null;
                    // Looks up the mapped column using the value and the filter.
                    var _alternativeColumnInput = new AlternativeColumnInput(propertyName.ToString(), AggregationType.Filter, false, true) { value = value, filter = filter };
                    var _alternativeColumn = criterionInput.criteriaTransformer.abstractSourceMapper.getALternativeColumn(_alternativeColumnInput);

                    if (_alternativeColumn != null)
                    {
                        InsensitiveLikeExpression alternativeCriteiron = new InsensitiveLikeExpression(
                            _alternativeColumn.getALtenativeColumnName(), value
                            );
                        return new CriterionOutput { alternativeCriteiron = alternativeCriteiron, isSucess = true,Operator="ilike",alternativePropertyName = _alternativeColumn.getALtenativeColumnName(),CriteiornType = _criterion.GetType(), actualPropertyName = propertyName.ToString() };
                    }
                    else
                        return new CriterionOutput {Operator="ilike",actualPropertyName = propertyName != null ? propertyName.ToString() : null,CriteiornType = _criterion.GetType()};
                }
                else
                {
                    var projectionInput = new ProjectionInput
                    {
                        isFromCriteria = true,
                        abstractSourceMapper = criterionInput.criteriaTransformer.abstractSourceMapper,
                        criteriaTransformer = criterionInput.criteriaTransformer,
                        projection = (IProjection)projection,
                        filter = filter
                    };
                    // The transformer is found by the projection's type name. A failed conversion
                    // still reports the projection's property name.
                    ProjectionOutput projectionOutput = RegisterProjectionTransformerFunctions.projectionTransformers[projectionInput.projection.GetType().Name](projectionInput);
                    if (projectionOutput.isSucess)
                    {
                        InsensitiveLikeExpression alternativeCriteiron = new InsensitiveLikeExpression(
                            projectionOutput.alternativeProjection, value
                            );
                        return new CriterionOutput { alternativeCriteiron = alternativeCriteiron, isSucess = true, CriteiornType = _criterion.GetType(), actualPropertyName = projectionOutput.propertyName, alternativePropertyName = projectionOutput.alternativePropertyName,Operator="ilike" };
                    }
                    else
                        return new CriterionOutput { CriteiornType = _criterion.GetType(), Operator = "ilike", actualPropertyName = projectionOutput.propertyName};
                }

            }
            catch (Exception e)
            {

            }
            return new CriterionOutput();
        }
        /// <summary>
        /// Handles LikeExpression. The property branch rebuilds it as a case-insensitive like on
        /// the mapped column, and the projection branch keeps the case rule.
        /// </summary>
        public static CriterionOutput LikeExpression(CriterionInput criterionInput)
        {
            try
            {
                var _criterion = (LikeExpression)(object)criterionInput.criterion;
                var value = typeof(LikeExpression).GetField("value", bindingFlags).GetValue(_criterion);
                var escapeChar = typeof(LikeExpression).GetField("escapeChar", bindingFlags).GetValue(_criterion);
                var projection = typeof(LikeExpression).GetField("projection", bindingFlags).GetValue(_criterion);
                var propertyName = typeof(LikeExpression).GetField("propertyName", bindingFlags).GetValue(_criterion);
                // The unboxing cast needs the field to hold a bool. A missing field throws into
                // the catch.
                bool ignoreCase = (bool)typeof(LikeExpression).GetField("ignoreCase", bindingFlags).GetValue(_criterion);

                // The operator is the caller's @operator followed by "like". With "not" from
                // NotExpression it is "notlike", and with null it is just "like", because
                // concatenating null adds nothing.
                Filter filter = new Filter { value = value, @operator = criterionInput.@operator + "like" };
                if (propertyName != null)
                {
                    filter.propertyName = propertyName.ToString();
                    var _alternativeColumnInput = new AlternativeColumnInput(propertyName.ToString(), AggregationType.Filter, false, true) { filter = filter };
                    var _alternativeColumn = criterionInput.criteriaTransformer.abstractSourceMapper.getALternativeColumn(_alternativeColumnInput);

                    if (_alternativeColumn != null)
                    {
                        // An InsensitiveLikeExpression on the mapped column with the stored value,
                        // reported as "ilike".
                        InsensitiveLikeExpression alternativeCriteiron = new InsensitiveLikeExpression(
                            _alternativeColumn.getALtenativeColumnName(), value
                            );
                        return new CriterionOutput { alternativeCriteiron = alternativeCriteiron, isSucess = true,Operator="ilike", alternativePropertyName = _alternativeColumn.getALtenativeColumnName(), CriteiornType = _criterion.GetType(), actualPropertyName = propertyName.ToString() };
                    }
                    else
                        return new CriterionOutput { Operator="ilike", actualPropertyName = propertyName != null ? propertyName.ToString() : null, CriteiornType = _criterion.GetType()};
                }
                else
                {
                    var projectionInput = new ProjectionInput
                    {
                        projection = (IProjection)projection,
                        abstractSourceMapper = criterionInput.criteriaTransformer.abstractSourceMapper,
                        criteriaTransformer = criterionInput.criteriaTransformer,
                        isFromCriteria = true,
                        value = value,
                        filter = filter
                    };
                    // Dispatch uses the runtime type name of the projection field.
                    ProjectionOutput projectionOutput = RegisterProjectionTransformerFunctions.projectionTransformers[projection.GetType().Name](projectionInput);
                    if (projectionOutput.isSucess)
                    {
                        // A projection takes no escape character, so only the case rule is carried over.
                        var alternativeCriteiron = ignoreCase ? new InsensitiveLikeExpression(projectionOutput.alternativeProjection, value.ToString(), MatchMode.Exact) : (AbstractCriterion)new LikeExpression(projectionOutput.alternativeProjection, value.ToString(), MatchMode.Exact);

                        // MatchMode.Exact adds no wildcards, so the stored value is used as
                        // written. This success output puts the projection's property name in
                        // actualAggregation rather than in actualPropertyName.
                        return new CriterionOutput { isSucess = true, alternativePropertyName = projectionOutput.alternativePropertyName, Operator = "like", alternativeCriteiron = alternativeCriteiron, CriteiornType = _criterion.GetType(),value = value,actualAggregation=projectionOutput.propertyName};
                    }
                    else
                        return new CriterionOutput {Operator="like",actualPropertyName = projectionOutput.propertyName,CriteiornType = _criterion.GetType(),value = value};
                }

            }
            catch (Exception e)
            {

            }
            return new CriterionOutput();
        }
        /// <summary>
        /// Rewrites the junction inside a NaturalIdentifier and places the result into a new
        /// NaturalIdentifier.
        /// </summary>
        public static CriterionOutput NaturalIdentifier(CriterionInput criteironInput)
        {
            try
            {
                // The wrapped junction is the private field "junction", and it is dispatched by
                // its own type name (normally Conjunction).
                ICriterion junctionCriteiron = (ICriterion)typeof(NaturalIdentifier).GetField("junction", bindingFlags).GetValue(criteironInput.criterion);
                CriterionInput criterionInput = new CriterionInput { criteriaTransformer = criteironInput.criteriaTransformer, criterion = junctionCriteiron };
                var junctionCriterionOuput = criterionTransformerFunciton[junctionCriteiron.GetType().Name](criterionInput);
                if (junctionCriterionOuput.isSucess)
                {
                    NaturalIdentifier naturalIdentifer = new NaturalIdentifier();
                    // The rewritten junction is written into the new instance's private field by
                    // reflection, because the rebuilt criterion comes already built.
                    naturalIdentifer.GetType().GetField("junction", bindingFlags).SetValue(naturalIdentifer, junctionCriterionOuput.alternativeCriteiron);
                    // No names or operator are reported, so this success output carries nothing
                    // for a filter.
                    return new CriterionOutput { isSucess = true, alternativeCriteiron = naturalIdentifer };
                }
            }
            catch (Exception e)
            {

            }
            return new CriterionOutput();

        }

        /// <summary>
        /// Handles IdentifierEqExpression. It requires every identifier property of the source
        /// class to have a mapped column before it rebuilds the criterion.
        /// </summary>
        public static CriterionOutput IdentifierExpressionCriterion(CriterionInput criterionInput)
        {
            try
            {
                IdentifierEqExpression identifierEqExpression = (IdentifierEqExpression)(object)criterionInput.criterion;

                // The identifier property names come from the persistence manager for the
                // transformer's source class.
                var idProperties = PersistentManager.NHibernatePersistentManager.GetIdProperties(criterionInput.criteriaTransformer.sourceClassType);
                var projection = typeof(IdentifierEqExpression).GetField("_projection", bindingFlags).GetValue(identifierEqExpression);
                var value = typeof(IdentifierEqExpression).GetField("value", bindingFlags).GetValue(identifierEqExpression);
                
                Filter filter = new Filter { value = value, @operator = "=" };
                var abstractSourceMapper = criterionInput.criteriaTransformer.abstractSourceMapper;
                // The same filter object is reused, with its property name overwritten on each
                // pass. The first identifier without a mapped column ends the check.
                foreach (string id in idProperties)
                {
                    filter.propertyName = id;
                    var _projectedColumn = getALternativeColumn(abstractSourceMapper, id, filter);
                    // Reports all identifier names joined by commas. For example, ids "OrderId"
                    // and "LineNo" give "OrderId,LineNo".
                    if (_projectedColumn == null)
                        return new CriterionOutput { actualPropertyName = string.Join(",", idProperties), Operator = "=", value = value };
                }
                if (projection == null)
                {
                    // With no projection, the rebuilt criterion carries only the same value and
                    // names no column.
                    var alternativeCriteiron = new IdentifierEqExpression(value);
                    return new CriterionOutput { alternativeCriteiron = alternativeCriteiron, isSucess = true };
                }
                else
                {
                    // Projection branch. If the projection does not convert, control falls through
                    // to the default output.
                    var projectionOupt = getAlternativeProjection((IProjection)projection, criterionInput, filter);
                    if (projectionOupt.isSucess)
                    {
                        var alternativeCriteiron = new IdentifierEqExpression(projectionOupt.alternativeProjection);
                        return new CriterionOutput { alternativeCriteiron = alternativeCriteiron, isSucess = true };
                    }
                }
            }
            catch (Exception e)
            {

            }
            return new CriterionOutput();
        }
        /// <summary>
        /// Builds a PropertyExpression subclass of the given type from two sides. Each side is
        /// either a property name string or an IProjection.
        /// </summary>
        public static PropertyExpression getPropertyExperssionObject(Type propertyExpressionType, object leftParam, object rightParam)
        {
            // Every non-string argument is treated as IProjection. For example, (projection,
            // "col") looks up the constructor (IProjection, string).
            Type[] parameterTypes = new Type[] { leftParam is string ? typeof(string) : typeof(IProjection), rightParam is string ? typeof(string) : typeof(IProjection) };
            // When no constructor matches, constructor is null and Invoke throws. This method has
            // no catch, so the exception reaches the calling handler's catch.
            ConstructorInfo constructor = propertyExpressionType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, parameterTypes, null);
            PropertyExpression alternativeCriteiron = (PropertyExpression)constructor.Invoke(new object[] { leftParam, rightParam });
            return alternativeCriteiron;
        }
        /// <summary>
        /// Wraps the mapper lookup for one property with the Filter aggregation type. Any exception
        /// becomes null, the same result as a property with no mapping.
        /// </summary>
        public static IAlterntiveColumn? getALternativeColumn(AbstractSourceMapper abstractSourceMapper, string propertyName, Filter? filter = null)
        {
            try
            {
                // The filter may be null, in which case null is what setFilter receives.
                var _alternativeColumnInput = new AlternativeColumnInput(propertyName.ToString(), AggregationType.Filter, false, true).setFilter(filter);
                var _alternativeColumn = abstractSourceMapper.getALternativeColumn(_alternativeColumnInput);
                return _alternativeColumn;
            }
            catch
            {

            }
            return null;

        }
        /// <summary>
        /// Sends one projection through the projection transformer for its type name, passing the
        /// criterion's transformer and mapper and marking the call as coming from criteria.
        /// </summary>
        public static ProjectionOutput getAlternativeProjection(IProjection projection, CriterionInput criterionInput,Filter? filter = null)
        {
            try
            {
                ProjectionInput projectionnInput = new ProjectionInput
                {
                    abstractSourceMapper = criterionInput.criteriaTransformer.abstractSourceMapper,
                    criteriaTransformer = criterionInput.criteriaTransformer,
                    isFromCriteria = true,
                    projection = projection,filter = filter
                };
                // A missing transformer or any exception inside it gives a new ProjectionOutput
                // instead. Callers check its isSucess before using alternativeProjection.
                ProjectionOutput projectionOutput = RegisterProjectionTransformerFunctions.projectionTransformers[projection.GetType().Name](projectionnInput);
                return projectionOutput;
            }
            catch
            {

            }
            return new ProjectionOutput();
        }

    }
}
