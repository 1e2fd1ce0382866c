/*
 * Rewrites NHibernate projection trees so that they target replacement columns chosen by a source
 * mapper, with one handler per projection class. Handlers are stored in a shared dictionary keyed
 * by projection class name. Each handler reads the projection's non-public fields by reflection,
 * asks abstractSourceMapper.getALternativeColumn for a replacement column and aggregation, and
 * rebuilds an equivalent projection in ProjectionOutput.alternativeProjection. Wrapping
 * projections copy their input, call the handler for their inner projection through the dictionary
 * and wrap the result again, so a tree is rewritten depth-first. Subquery and conditional
 * projections also pass through the criterion handler registry. registerFunctions must run before
 * any dispatch, and a handler reports failure by returning an output whose isSucess is not set.
 */
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Extensions;
using NHibernate.Criterion.Lambda;
using NHibernate.Engine;
using System.Linq.Expressions;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using NHibernate.Dialect.Function;
using NHibernate;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine
{
    /// <summary>
    /// Static registry of projection handlers. Its only state is the shared handler dictionary and
    /// the binding flags, so each handler works only from the ProjectionInput it receives.
    /// </summary>
    public class RegisterProjectionTransformerFunctions
    {
        /// <summary>
        /// Refers to the dictionary held by Confugirations.projectionTransformers when this class
        /// is initialized, so entries added by registerFunctions are seen through that field too.
        /// Keys are Type.Name values such as "AvgProjection", without namespace.
        /// </summary>
        internal static Dictionary<string, Func<ProjectionInput, ProjectionOutput>> projectionTransformers = Confugirations.projectionTransformers;

        /// <summary>
        /// Only forwards to registerFunctions. It must have run before any handler dispatches
        /// through projectionTransformers; otherwise the dictionary indexer throws
        /// KeyNotFoundException and the calling handler returns a failed output.
        /// </summary>
        public static void init()
        {
            registerFunctions();
        }
        /// <summary>
        /// Indexer assignment replaces any existing entry, so calling this more than once still
        /// leaves one handler per key. Dispatch uses the exact runtime class name, so a projection
        /// subclass whose own name is not listed here has no handler, even if its base class has
        /// one.
        /// </summary>
        public static void registerFunctions() {
            projectionTransformers[typeof(AliasedProjection).Name] = AliasProjection;
            projectionTransformers[typeof(AvgProjection).Name] = AvgProjection;
            projectionTransformers[typeof(CastProjection).Name] = CastProjection;
            projectionTransformers[typeof(GroupedProjection).Name] = GroupedProjection;
            projectionTransformers[typeof(ProjectionList).Name] = ProjectionList;
            // Both row-count classes share one handler. RowCountInt64Projection checks the runtime
            // type of the incoming projection to choose between a 32-bit and a 64-bit result.
            projectionTransformers[typeof(RowCountProjection).Name] = RowCountInt64Projection;
            projectionTransformers[typeof(RowCountInt64Projection).Name] = RowCountInt64Projection;
            projectionTransformers[typeof(PropertyProjection).Name] = PropertyProjection;
            projectionTransformers[typeof(SqlFunctionProjection).Name] = SqlFunctionProjection;
            projectionTransformers[typeof(CountProjection).Name] = CountProjection;
            projectionTransformers[typeof(SubqueryProjection).Name] = SubQueryProjection;
            projectionTransformers[typeof(AggregateProjection).Name] = AggregateProjection;
            projectionTransformers[typeof(ConditionalProjection).Name] = ConditionalProjection;
            projectionTransformers[typeof(ConstantProjection).Name] = ConstantProjection;
            projectionTransformers[typeof(Distinct).Name] = DistinctProjection;
            projectionTransformers[typeof(IdentifierProjection).Name] = IdentifierProjection;
        }
        /// <summary>
        /// Used for every private-field read and for the non-public constructor lookups below.
        /// IgnoreCase makes field names such as "propertyName" match without regard to case.
        /// Instance together with Public and NonPublic reaches the private instance fields of the
        /// NHibernate projection classes.
        /// </summary>
        public static BindingFlags bindingFlags = BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.GetField;

        /// <summary>
        /// Unwraps an AliasedProjection, rewrites its inner projection, and wraps the result again
        /// under the same alias.
        /// </summary>
        public static ProjectionOutput AliasProjection(ProjectionInput projectionInput)
        {
            try
            {
                AliasedProjection aliasedProjection = (AliasedProjection)projectionInput.projection;
                // The inner projection and the alias are private fields, so they are read by
                // reflection. If a field is not found, GetField returns null and the following
                // GetValue throws; the catch then turns this into a failed output.
                IProjection projection = (IProjection)typeof(AliasedProjection).GetField("projection", bindingFlags).GetValue(aliasedProjection);
                object alias = typeof(AliasedProjection).GetField("alias", bindingFlags).GetValue(aliasedProjection);

                string ProjectionClassName = projection.GetType().Name;

                ProjectionInput tempProjectionInput = new ProjectionInput()
                {
                    isFromCriteria = projectionInput.isFromCriteria,
                    abstractSourceMapper = projectionInput.abstractSourceMapper,
                    value = projectionInput.value,
                    filter = projectionInput.filter
                };
                // The caller's input object is reused with its projection replaced by the inner
                // one, so the inner handler sees the caller's aggregation type, criteria
                // transformer, value and filter. After this call, the caller's ProjectionInput no
                // longer holds the AliasedProjection.
                projectionInput.projection = projection;
                ProjectionOutput projectionResult = projectionTransformers[ProjectionClassName](projectionInput);
                // On failure, the inner result's names and aggregations are copied into a new
                // output without isSucess, so an outer caller can still see which property could
                // not be mapped.
                if (!projectionResult.isSucess)
                {
                    return new ProjectionOutput()
                    {
                        propertyName = projectionResult.propertyName,
                        aggregationType = projectionResult.aggregationType,
                        alternativePropertyName = projectionResult.alternativePropertyName,
                        alternativeAggregation = projectionResult.alternativeAggregation
                    };
                }
                ProjectionOutput projectionOutput = new ProjectionOutput();
                // The non-public (IProjection, string) constructor is located by reflection.
                // Example: alias "total" over Sum("amount"), rewritten to Sum("amount_s"), becomes
                // an AliasedProjection of that Sum under "total", and aliasColumnName is set to
                // "total".
                ConstructorInfo _constructor = typeof(AliasedProjection).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[2] { typeof(IProjection), typeof(string) }, null);
                projectionOutput.aliasColumnName = alias.ToString();
                projectionOutput.alternativeProjection = (AliasedProjection)_constructor.Invoke(new Object[] { projectionResult.alternativeProjection, alias });
                projectionOutput.propertyName = projectionResult.propertyName;
                projectionOutput.alternativePropertyName = projectionResult.alternativePropertyName;
                projectionOutput.isSucess = true;
                return projectionOutput;
            }
            catch (Exception) { }
            // Any exception, including KeyNotFoundException for an unregistered inner class or a
            // failed cast, is swallowed, and a new ProjectionOutput without isSucess is returned.
            return new ProjectionOutput();
        }

        /// <summary>
        /// Handles both forms of AvgProjection: one over a property name and one over a nested
        /// projection. A property name that is null or equal to "" selects the nested form.
        /// </summary>
        public static ProjectionOutput AvgProjection(ProjectionInput projectionInput)
        {
            try
            {
                AvgProjection avgProjection = (AvgProjection)projectionInput.projection;
                object propertyName = typeof(AvgProjection).GetField("propertyName", bindingFlags).GetValue(avgProjection);
                IProjection projection = (IProjection)typeof(AvgProjection).GetField("projection", bindingFlags).GetValue(avgProjection);
                if (propertyName != null && propertyName.ToString() != "")
                {
                    // Asks the mapper for a replacement column for an Avg over this property.
                    // isFilter carries whether the call came from a criteria, and the filter is
                    // given the property name. A non-null answer yields a new AvgProjection over
                    // the replacement column name only; the aggregation the mapper returns is not
                    // consulted here.
                    IAlternativeColumnInput alternativeColumnValidator = new AlternativeColumnInput(propertyName.ToString(), AggregationType.Avg, isAggregate: true, isFilter: projectionInput.isFromCriteria)
                    {
                        filter = projectionInput.filter?.setPropertyName(propertyName.ToString())
                    };
                    IAlterntiveColumn alterntiveColumnRequest = projectionInput.abstractSourceMapper.getALternativeColumn(alternativeColumnValidator);
                    if (alterntiveColumnRequest != null)
                    {
                        AvgProjection tempAvgProjection = new AvgProjection(alterntiveColumnRequest.getALtenativeColumnName());
                        return new ProjectionOutput()
                        {
                            alternativeProjection = tempAvgProjection,
                            aggregationType = AggregationType.Avg,
                            isSucess = true,
                            propertyName = propertyName.ToString(),
                            alternativePropertyName = alterntiveColumnRequest.getALtenativeColumnName()
                        };
                    }
                    // No replacement column was found: the output records the property and the
                    // caller's aggregation type, without isSucess.
                    return new ProjectionOutput() { aggregationType = projectionInput.aggreationType, propertyName = propertyName.ToString() };
                }
                else
                {
                    // When the property name is empty and the nested projection is also null,
                    // neither branch returns, and the default output after the catch is used.
                    if (projection != null)
                    {
                        string ClassName = projection.GetType().Name;
                        // The nested projection is rewritten with aggregation Avg, so property
                        // handlers below ask the mapper for an average column. The value is not
                        // forwarded on this path.
                        ProjectionInput tempProjectionParameter = new ProjectionInput()
                        {
                            isFromCriteria = projectionInput.isFromCriteria,
                            projection = projection,
                            abstractSourceMapper = projectionInput.abstractSourceMapper,
                            aggreationType = AggregationType.Avg,
                            filter = projectionInput.filter
                        };
                        ProjectionOutput projectionResult = projectionTransformers[ClassName](tempProjectionParameter);
                        if (projectionResult.isSucess)
                        {
                            AvgProjection tempAvgProjection = new AvgProjection(projectionResult.alternativeProjection);
                            return new ProjectionOutput()
                            {
                                alternativeProjection = tempAvgProjection,
                                propertyName = projectionResult.propertyName,
                                aggregationType = AggregationType.Avg,
                                isSucess = true,
                                aliasColumnName = projectionResult.aliasColumnName,
                                alternativePropertyName = projectionResult.alternativePropertyName
                            };
                        }
                        return new ProjectionOutput() { aggregationType = AggregationType.Avg, propertyName = projectionResult.propertyName };
                    }
                }
            }
            catch (Exception) { }
            return new ProjectionOutput();
        }

        /// <summary>
        /// Rewrites the projection inside a CastProjection and rebuilds the cast with the original
        /// NHibernate type read from its private field. The result type stays the same while the
        /// column underneath changes.
        /// </summary>
        public static ProjectionOutput CastProjection(ProjectionInput projectionInput)
        {
            try
            {
                CastProjection castProjection = (CastProjection)projectionInput.projection;
                NHibernate.Type.IType type = (NHibernate.Type.IType)typeof(CastProjection).GetField("type", bindingFlags).GetValue(castProjection);
                IProjection projection = (IProjection)typeof(CastProjection).GetField("projection", bindingFlags).GetValue(castProjection);

                string ClassName = projection.GetType().Name;
                ProjectionInput tempProjectionImput = new ProjectionInput()
                {
                    isFromCriteria = projectionInput.isFromCriteria,
                    projection = projection,
                    abstractSourceMapper = projectionInput.abstractSourceMapper,
                    value = projectionInput.value,
                    filter = projectionInput.filter
                };
                ProjectionOutput projectionResult = projectionTransformers[ClassName](tempProjectionImput);
                if (projectionResult.isSucess)
                {
                    castProjection = new CastProjection(type, projectionResult.alternativeProjection);
                    return new ProjectionOutput()
                    {
                        alternativeProjection = castProjection,
                        isSucess = true,
                        aliasColumnName = projectionResult.aliasColumnName,
                        aggregationType = projectionResult.aggregationType,
                        propertyName = projectionResult.propertyName
                    };
                }
                return new ProjectionOutput() { aggregationType = projectionResult.aggregationType, propertyName = projectionResult.propertyName };
            }
            catch (Exception e)
            {
                // This handler logs the exception before falling through to the failed output.
                Log.Exception(e);
            }
            return new ProjectionOutput();
        }

        /// <summary>
        /// Rewrites the projection inside a GroupedProjection. Aggregation Group is forced on the
        /// inner input, so property handlers ask the mapper for a grouping column; the result is
        /// wrapped in a new GroupedProjection.
        /// </summary>
        public static ProjectionOutput GroupedProjection(ProjectionInput projectionInput)
        {
            try
            {
                GroupedProjection groupedProjection = (GroupedProjection)projectionInput.projection;
                IProjection projection = (IProjection)typeof(GroupedProjection).GetField("projection", bindingFlags).GetValue(groupedProjection);

                string ClassName = projection.GetType().Name;

                ProjectionInput tempProjectionParameter = new ProjectionInput()
                {
                    isFromCriteria = projectionInput.isFromCriteria,
                    abstractSourceMapper = projectionInput.abstractSourceMapper,
                    aggreationType = AggregationType.Group,
                    projection = projection,
                    criteriaTransformer = projectionInput.criteriaTransformer,
                    value = projectionInput.value,
                    filter = projectionInput.filter
                };
                ProjectionOutput projectionResult = projectionTransformers[ClassName](tempProjectionParameter);
                if (projectionResult.isSucess)
                {
                    groupedProjection = new GroupedProjection(projectionResult.alternativeProjection);
                    return new ProjectionOutput()
                    {
                        alternativeProjection = groupedProjection,
                        isSucess = true,
                        aliasColumnName = projectionResult.aliasColumnName,
                        aggregationType = projectionResult.aggregationType,
                        propertyName = projectionResult.propertyName,
                        alternativePropertyName = projectionResult.alternativePropertyName
                    };
                }

                return new ProjectionOutput() { aggregationType = projectionResult.aggregationType, propertyName = projectionResult.propertyName };
            }
            catch (Exception) { }
            return new ProjectionOutput();
        }

        /// <summary>
        /// Rewrites each member of a ProjectionList, in order, into a new list. Processing stops at
        /// the first member whose handler fails. The partly built list is still returned, but with
        /// isSucess false, so callers must check the flag rather than the list.
        /// </summary>
        public static ProjectionOutput ProjectionList(ProjectionInput projectionInput)
        {
            try
            {
                ProjectionList tempProjectionList = Projections.ProjectionList();
                ProjectionList projectionList = (ProjectionList)projectionInput.projection;
                int i = 0;
                // i is declared outside the loop so that afterwards it shows whether every member
                // was processed: it equals Length only when no break happened. An empty list gives
                // i = 0 = Length, which is an empty, successful result.
                for (i = 0; i < projectionList.Length; i++)
                {
                    IProjection projection = projectionList[i];
                    bool isGroup = projection.IsGrouped;

                    string ClassName = projection.GetType().Name;
                    // Each member gets a fresh input with no aggregation, value or filter. The
                    // source mapper is taken from the criteria transformer, not from the caller's
                    // input, so criteriaTransformer must be set; if it is null, the exception is
                    // caught and the default output is returned.
                    ProjectionInput tempProjectionParameter = new ProjectionInput()
                    {
                        isFromCriteria = projectionInput.isFromCriteria,
                        projection = projection,
                        criteriaTransformer = projectionInput.criteriaTransformer,
                        abstractSourceMapper = projectionInput.criteriaTransformer.abstractSourceMapper
                    };
                    ProjectionOutput projectionResult = projectionTransformers[ClassName](tempProjectionParameter);
                    if (projectionResult.isSucess)
                    {
                        // Outside a criteria, a member whose handler returned no alias column is
                        // wrapped in an AliasedProjection, built through the non-public
                        // constructor with that same alias value. Results carrying aliasColumnName
                        // "-", such as those from the row-count and SQL function handlers, are
                        // added unchanged.
                        if (!projectionInput.isFromCriteria && projectionResult.aliasColumnName.IsNullOrEmpty())
                        {
                            ConstructorInfo _constructor = typeof(AliasedProjection).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[2] { typeof(IProjection), typeof(string) }, null);
                            tempProjectionList.Add((IProjection)_constructor.Invoke(new Object[] { projectionResult.alternativeProjection, projectionResult.aliasColumnName }));
                        }
                        else
                        {
                            tempProjectionList.Add(projectionResult.alternativeProjection);
                        }
                    }
                    else { break; }
                }
                if (i == projectionList.Length)
                    return new ProjectionOutput() { alternativeProjection = tempProjectionList, isSucess = true };
                else
                    return new ProjectionOutput() { alternativeProjection = tempProjectionList, isSucess = false };
            }
            catch (Exception) { }
            return new ProjectionOutput();
        }

        /// <summary>
        /// Maps a single property to a replacement column. The result is a plain property
        /// projection, or an aggregate over the replacement column when the mapper answers with a
        /// different aggregation.
        /// </summary>
        public static ProjectionOutput PropertyProjection(ProjectionInput projectionInput)
        {
            try
            {
                PropertyProjection propertyProjection = (PropertyProjection)projectionInput.projection;
                object propertyName = typeof(PropertyProjection).GetField("propertyName", bindingFlags).GetValue(propertyProjection);
                bool isGrouped = propertyProjection.IsGrouped;

                // A grouped property reached with no aggregation context is treated as a group-by,
                // so the mapper is asked for a Group column. This assignment changes the caller's
                // input object, which carries over wherever one input is shared, as in
                // SqlFunctionProjection.
                if (projectionInput.aggreationType == AggregationType.None & isGrouped) projectionInput.aggreationType = AggregationType.Group;

                // With no aggregation, the request is sent as Filter. Otherwise the aggregation
                // set by an enclosing handler, such as Avg, Group or a mapped aggregate, is passed
                // on together with the filter and value.
                IAlternativeColumnInput alternativeColumnValidator = new AlternativeColumnInput(propertyName.ToString(), projectionInput.aggreationType == AggregationType.None ? AggregationType.Filter : projectionInput.aggreationType, isAggregate: true, isFilter: projectionInput.isFromCriteria)
                {
                    filter = projectionInput.filter?.setPropertyName(propertyName.ToString()),
                    value = projectionInput.value
                };
                IAlterntiveColumn alterntiveColumnRequest = projectionInput.abstractSourceMapper.getALternativeColumn(alternativeColumnValidator);
                if (alterntiveColumnRequest != null)
                {

                    // When the mapper's aggregation differs from the requested one and is not
                    // None, Filter or All, the replacement column is aggregated anew. Example: a
                    // Group request answered with column "qty_sum" and Sum gives
                    // Projections.Sum("qty_sum").
                    if (alterntiveColumnRequest.getAltenativeAggregationType() != alternativeColumnValidator.getAggregationType() && isValidProjectionType(alterntiveColumnRequest.getAltenativeAggregationType()))
                    {
                        return new ProjectionOutput()
                        {
                            propertyName = propertyName.ToString(),
                            isSucess = true,
                            aggregationType = projectionInput.aggreationType,
                            alternativeAggregation = alterntiveColumnRequest.getAltenativeAggregationType(),
                            alternativePropertyName = alterntiveColumnRequest.getALtenativeColumnName(),
                            alternativeProjection = getAlternativeProjection(alterntiveColumnRequest.getALtenativeColumnName(), alternativeColumnValidator.getAggregationType(), alterntiveColumnRequest.getAltenativeAggregationType())
                        };
                    }
                    else
                    {
                        // When the aggregation is the same or not usable, a PropertyProjection
                        // over the replacement column is built through the (string, bool)
                        // constructor, keeping the original grouped flag.
                        ConstructorInfo _constructor = typeof(PropertyProjection).GetConstructor(bindingFlags, null, new Type[2] { typeof(string), typeof(bool) }, null);
                        IProjection alternativeProjection = (IProjection)_constructor.Invoke(new Object[] { alterntiveColumnRequest.getALtenativeColumnName(), isGrouped });
                        return new ProjectionOutput()
                        {
                            propertyName = propertyName.ToString(),
                            isSucess = true,
                            alternativeProjection = alternativeProjection,
                            alternativeAggregation = alterntiveColumnRequest.getAltenativeAggregationType(),
                            alternativePropertyName = alterntiveColumnRequest.getALtenativeColumnName(),
                            aggregationType = projectionInput.aggreationType
                        };
                    }
                }
                // No replacement column was found: only the original property name is reported,
                // without isSucess.
                return new ProjectionOutput() { propertyName = propertyName.ToString() };
            }
            catch (Exception) { }
            return new ProjectionOutput();
        }

        /// <summary>
        /// Asks the mapper for a Count over "*" on behalf of either row-count class. If the mapper
        /// gives no answer, the method falls through to the default output.
        /// </summary>
        public static ProjectionOutput RowCountInt64Projection(ProjectionInput tempProjectionInput)
        {
            try
            {
                IProjection projection = tempProjectionInput.projection;
                IAlternativeColumnInput alternativeColumnValidator = new AlternativeColumnInput("*", AggregationType.Count, isAggregate: true, isFilter: tempProjectionInput.isFromCriteria);
                IAlterntiveColumn alterntiveColumnRequest = tempProjectionInput.abstractSourceMapper.getALternativeColumn(alternativeColumnValidator);
                if (alterntiveColumnRequest != null)
                {
                    AggregationType aggregationType = alterntiveColumnRequest.getAltenativeAggregationType();
                    string propertyName = alterntiveColumnRequest.getALtenativeColumnName();
                    // The answer "*" means a plain row count can still be used; the 64-bit or
                    // 32-bit form is chosen by the runtime type of the incoming projection.
                    if (propertyName.Equals("*"))
                    {
                        IProjection _Projection = projection.GetType().Equals(typeof(RowCountInt64Projection)) ? Projections.RowCountInt64() : Projections.RowCount();
                        // aliasColumnName "-" is not empty, so ProjectionList adds this result
                        // without wrapping it in another alias. propertyName stays "*" for the
                        // caller.
                        return new ProjectionOutput() { alternativeProjection = _Projection, isSucess = true, aliasColumnName = "-", propertyName = "*", alternativePropertyName = propertyName };
                    }
                    else
                    {
                        // A Sum answer means the replacement column holds counts that must be
                        // added up. coalesce(?1, 0) turns the NULL that SUM gives over no rows
                        // into 0, and the cast restores the integer type of the original row
                        // count: Int64 for RowCountInt64Projection, Int32 otherwise.
                        if (aggregationType.Equals(AggregationType.Sum))
                        {
                            IProjection _Projection = projection.GetType().Equals(typeof(RowCountInt64Projection)) ?
                                Projections.Cast(NHibernate.NHibernateUtil.Int64, new SqlFunctionProjection(new SQLFunctionTemplate(NHibernate.NHibernateUtil.Int64, "coalesce(?1, 0)"), NHibernate.NHibernateUtil.Int64, Projections.Sum(propertyName))) :
                                Projections.Cast(NHibernate.NHibernateUtil.Int32, new SqlFunctionProjection(new SQLFunctionTemplate(NHibernate.NHibernateUtil.Int32, "coalesce(?1, 0)"), NHibernate.NHibernateUtil.Int32, Projections.Sum(propertyName)));
                            return new ProjectionOutput() { alternativeProjection = _Projection, isSucess = true, aliasColumnName = "-", propertyName = "*", alternativePropertyName = propertyName };
                        }
                        else
                        {
                            // Any other answer counts the non-null values of the replacement
                            // column.
                            CountProjection _countProjection = Projections.Count(propertyName);
                            return new ProjectionOutput() { alternativeProjection = _countProjection, isSucess = true, aliasColumnName = "-", propertyName = "*", alternativePropertyName = propertyName };
                        }
                    }
                }
            }
            catch (Exception) { }
            return new ProjectionOutput();
        }

        /// <summary>
        /// Rewrites each argument of a SqlFunctionProjection, then rebuilds the function call over
        /// the rewritten arguments with the same return type.
        /// </summary>
        public static ProjectionOutput SqlFunctionProjection(ProjectionInput projectionInput)
        {
            try
            {

                ISQLFunction sqlFunction = null;

                SqlFunctionProjection sqlFunctionProjection = (SqlFunctionProjection)projectionInput.projection;
                // Fields are looked up on the runtime type. A function may be stored as an
                // ISQLFunction object or only by name; the rebuild below uses the object when it
                // is present and the name otherwise.
                object functionName = sqlFunctionProjection.GetType().GetField("functionName", bindingFlags).GetValue(sqlFunctionProjection);
                NHibernate.Type.IType returnType = (NHibernate.Type.IType)sqlFunctionProjection.GetType().GetField("returnType", bindingFlags).GetValue(sqlFunctionProjection);
                object function = sqlFunctionProjection.GetType().GetField("function", bindingFlags).GetValue(sqlFunctionProjection);
                if (function != null) sqlFunction = (ISQLFunction)function;
                IProjection[] args = (IProjection[])sqlFunctionProjection.GetType().GetField("args", bindingFlags).GetValue(sqlFunctionProjection);

                // One input object is shared by all arguments, and only its projection is swapped
                // for each one. The function name is passed so that count and identifier handlers
                // can forward it to the mapper. A change a child makes to this object, such as
                // PropertyProjection setting Group, stays in place for the following arguments.
                ProjectionInput tempProjectionInput = new ProjectionInput
                {
                    isFromCriteria = projectionInput.isFromCriteria,
                    abstractSourceMapper = projectionInput.abstractSourceMapper,
                    aggreationType = projectionInput.aggreationType,
                    criteriaTransformer = projectionInput.criteriaTransformer,
                    functionName = functionName.ToString(),
                    value = projectionInput.value
                };

                IProjection[] newProjections = new IProjection[args.Count()];

                string newProperties = "";
                string newAltenativeProperties = "";

                for (int i = 0; i < args.Count(); i++)
                {
                    tempProjectionInput.projection = args[i];

                    ProjectionOutput projectionResult = projectionTransformers[args[i].GetType().Name](tempProjectionInput);
                    // A single argument that cannot be mapped fails the whole function.
                    if (!projectionResult.isSucess)
                    {
                        return new ProjectionOutput();
                    }
                    else
                    {

                        string newProperty = projectionResult.propertyName;
                        // Names are collected comma-separated, and the trailing comma is trimmed
                        // at the end. Example: arguments mapped from "a" and "b" to "a2" and "b2"
                        // give propertyName "a,b" and alternativePropertyName "a2,b2"; arguments
                        // with empty names add nothing.
                        if (!projectionResult.propertyName.IsNullOrEmpty()) newProperties += projectionResult.propertyName + ",";
                        if (!projectionResult.alternativePropertyName.IsNullOrEmpty()) newAltenativeProperties += projectionResult.alternativePropertyName + ",";
                        // An argument that came back as an AliasedProjection is wrapped again in
                        // an AliasedProjection named after that argument's original property name,
                        // using the non-public constructor.
                        if (projectionResult.alternativeProjection.GetType().Equals(typeof(AliasedProjection)))
                        {
                            ConstructorInfo _constructor = typeof(AliasedProjection).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[2] { typeof(IProjection), typeof(string) }, null);
                            newProjections[i] = (IProjection)_constructor.Invoke(new Object[] { projectionResult.alternativeProjection, newProperty });
                        }
                        else
                        {
                            newProjections[i] = projectionResult.alternativeProjection;
                        }
                    }
                }
                IProjection newSqlProjection;
                if (sqlFunction != null)
                    newSqlProjection = new SqlFunctionProjection(sqlFunction, returnType, newProjections);
                else
                    newSqlProjection = new SqlFunctionProjection(functionName.ToString(), returnType, newProjections);
                // The rebuilt function reports the caller's aggregation type and aliasColumnName
                // "-", so ProjectionList does not wrap it in another alias.
                return new ProjectionOutput() { isSucess = true, alternativeProjection = newSqlProjection, aggregationType = projectionInput.aggreationType, aliasColumnName = "-", propertyName = newProperties.TrimEnd(','), alternativePropertyName = newAltenativeProperties.TrimEnd(',') };
            }
            catch (Exception) { }
            return new ProjectionOutput();
        }

        /// <summary>
        /// Handles CountProjection over a property name or over a nested projection. CountDistinct
        /// is used when the private distinct flag is set.
        /// </summary>
        public static ProjectionOutput CountProjection(ProjectionInput projectionInput)
        {
            try
            {
                CountProjection countProjection = (CountProjection)projectionInput.projection;

                // aggregate, projection and propertyName are declared on AggregateProjection, the
                // base of CountProjection, so they are read through that type. distinct is
                // declared on CountProjection itself.
                object aggregate = typeof(AggregateProjection).GetField("aggregate", bindingFlags).GetValue(countProjection);
                object projection = typeof(AggregateProjection).GetField("projection", bindingFlags).GetValue(countProjection);
                object propertyName = typeof(AggregateProjection).GetField("propertyName", bindingFlags).GetValue(countProjection);
                bool isDistinct = (bool)typeof(CountProjection).GetField("distinct", bindingFlags).GetValue(countProjection);
                AggregationType aggregationType = isDistinct ? AggregationType.CountDistinct : AggregationType.Count;
                if (propertyName != null)
                {
                    // The request carries the function name of an enclosing SQL function, if any.
                    // Example: a distinct count over "customer" asks for CountDistinct on
                    // "customer".
                    IAlternativeColumnInput alternativeColumnValidator = new AlternativeColumnInput(propertyName.ToString(), aggregationType, isAggregate: true, isFilter: projectionInput.isFromCriteria, functionName: projectionInput.functionName)
                    {
                        filter = projectionInput?.filter?.setPropertyName(propertyName.ToString())
                    };
                    IAlterntiveColumn alterntiveColumnRequest = projectionInput.abstractSourceMapper.getALternativeColumn(alternativeColumnValidator);
                    if (alterntiveColumnRequest != null)
                    {
                        string _propertyName = alterntiveColumnRequest.getALtenativeColumnName();
                        AggregationType alternativeAggregationType = alterntiveColumnRequest.getAltenativeAggregationType();
                        ProjectionOutput tempProjectionOutput = new ProjectionOutput() { aliasColumnName = propertyName.ToString(), propertyName = propertyName.ToString(), alternativePropertyName = _propertyName, isSucess = true, aggregationType = aggregationType, alternativeAggregation = alternativeAggregationType };
                        // A Sum answer means the replacement column already holds counts, so they
                        // are summed instead of counted; otherwise the replacement column is
                        // counted, distinct when the original was. If the mapper gives no answer,
                        // the method falls through to the default output.
                        if (alternativeAggregationType == AggregationType.Sum)
                        {
                            tempProjectionOutput.alternativeProjection = Projections.Sum(_propertyName);
                            return tempProjectionOutput;
                        }
                        else
                        {
                            tempProjectionOutput.alternativeProjection = isDistinct ? Projections.CountDistinct(_propertyName) : Projections.Count(_propertyName);
                            return tempProjectionOutput;
                        }
                    }
                }
                else
                {
                    // In the nested form, the inner projection is rewritten with Count or
                    // CountDistinct as its aggregation, so a property handler underneath asks the
                    // mapper for that count.
                    ProjectionInput tempProjectionParameter = new ProjectionInput()
                    {
                        aggreationType = aggregationType,
                        projection = (IProjection)projection,
                        isFromCriteria = projectionInput.isFromCriteria,
                        abstractSourceMapper = projectionInput.abstractSourceMapper,
                        criteriaTransformer = projectionInput.criteriaTransformer,
                        functionName = projectionInput.functionName,
                        filter = projectionInput.filter
                    };
                    ProjectionOutput projectionResult = projectionTransformers[projection.GetType().Name](tempProjectionParameter);
                    if (projectionResult.isSucess)
                    {
                        ProjectionOutput tempProjectionOutput = new ProjectionOutput() { aliasColumnName = projectionResult.aliasColumnName, propertyName = projectionResult.propertyName, isSucess = true, aggregationType = aggregationType, alternativeAggregation = projectionResult.alternativeAggregation };
                        // When the inner mapping reports Sum, the child's own output object is
                        // returned with its projection wrapped in Sum, so its names and
                        // aggregation fields are the child's. Otherwise a new output holding the
                        // Count wrapper is returned.
                        if (projectionResult.alternativeAggregation == AggregationType.Sum)
                        {
                            projectionResult.alternativeProjection = Projections.Sum(projectionResult.alternativeProjection);
                            return projectionResult;
                        }
                        else
                        {
                            tempProjectionOutput.alternativeProjection = isDistinct ? Projections.Count(projectionResult.alternativeProjection).SetDistinct() : Projections.Count(projectionResult.alternativeProjection);
                            return tempProjectionOutput;
                        }
                    }
                }
            }
            catch (Exception e)
            {

            }
            return new ProjectionOutput();
        }
        /// <summary>
        /// Maps the aggregate name held by an AggregateProjection to an AggregationType, ignoring
        /// case. "SUM" gives Sum, "min" gives Min and "max" gives Max; every other name, for
        /// example "avg", gives None.
        /// </summary>
        public static AggregationType getAggregationType(string aggregation)
        {
            if (aggregation.Equals("sum", StringComparison.OrdinalIgnoreCase))
            {
                return AggregationType.Sum;
            }
            else if (aggregation.Equals("min", StringComparison.OrdinalIgnoreCase))
            {
                return AggregationType.Min;
            }
            else if (aggregation.Equals("max", StringComparison.OrdinalIgnoreCase))
            {
                return AggregationType.Max;
            }
            else
                return AggregationType.None;
        }

        /// <summary>
        /// Rewrites the subquery inside a SubqueryProjection through the criterion handler
        /// registered for the subquery's class name, then rebuilds the projection around the
        /// rewritten criterion.
        /// </summary>
        public static ProjectionOutput SubQueryProjection(ProjectionInput projectionInput)
        {
            try
            {
                SubqueryProjection subqueryProjection = (SubqueryProjection)projectionInput.projection;
                SubqueryExpression _subQuery = (SubqueryExpression)subqueryProjection.GetType().GetField("_subQuery", bindingFlags).GetValue(subqueryProjection);
                CriterionInput criterionInput = new CriterionInput { criterion = _subQuery, criteriaTransformer = projectionInput.criteriaTransformer };
                // Only the subquery criterion and the criteria transformer are passed to the
                // criterion handler. A class name missing from that registry throws, and the
                // default output is returned.
                CriterionOutput criterionResult = RegisterCriteironTransformerFunctions.criterionTransformerFunciton[_subQuery.GetType().Name].Invoke(criterionInput);
                if (criterionResult.isSucess)
                {
                    // The non-public constructor takes a SelectSubqueryExpression, so the
                    // criterion handler's result must be of that type; otherwise Invoke throws and
                    // the default output is returned.
                    ConstructorInfo _constructor = typeof(SubqueryProjection).GetConstructor(bindingFlags, null, new Type[1] { typeof(SelectSubqueryExpression) }, null);
                    SubqueryProjection _subqueryProjection = (SubqueryProjection)_constructor.Invoke(new Object[] { criterionResult.alternativeCriteiron });
                    return new ProjectionOutput() { isSucess = true, alternativeProjection = _subqueryProjection };
                }
            }
            catch (Exception) { }
            return new ProjectionOutput();
        }

        /// <summary>
        /// Handles AggregateProjection over a property name or over a nested projection. The
        /// original aggregate function name is kept in the rebuilt projection; the mapper's
        /// aggregation is only reported in alternativeAggregation.
        /// </summary>
        public static ProjectionOutput AggregateProjection(ProjectionInput projectionInput)
        {
            try
            {
                AggregateProjection aggregateProjection = (AggregateProjection)projectionInput.projection;
                object aggregate = typeof(AggregateProjection).GetField("aggregate", bindingFlags).GetValue(aggregateProjection);
                object propertyName = typeof(AggregateProjection).GetField("propertyName", bindingFlags).GetValue(aggregateProjection);
                object projection = typeof(AggregateProjection).GetField("projection", bindingFlags).GetValue(aggregateProjection);
                AggregationType aggregationType = getAggregationType(aggregate.ToString());
                if (propertyName != null)
                {
                    // Example: max over "price", answered with column "price_max", becomes
                    // AggregateProjection("max", "price_max") through the non-public (string,
                    // string) constructor, with aliasColumnName "price". If the mapper gives no
                    // answer, the default output follows.
                    IAlternativeColumnInput alternativeColumnValidator = new AlternativeColumnInput(propertyName.ToString(), aggregationType, isAggregate: true, isFilter: projectionInput.isFromCriteria)
                    {
                        filter = projectionInput.filter?.setPropertyName(propertyName.ToString()),
                        value = projectionInput.value
                    };
                    IAlterntiveColumn alterntiveColumnRequest = projectionInput.abstractSourceMapper.getALternativeColumn(alternativeColumnValidator);
                    if (alterntiveColumnRequest != null)
                    {
                        string alternativeProperty = alterntiveColumnRequest.getALtenativeColumnName();
                        ConstructorInfo _constructor = typeof(AggregateProjection).GetConstructor(bindingFlags, null, new Type[2] { typeof(string), typeof(string) }, null);
                        IProjection _aggregateProjection = (IProjection)_constructor.Invoke(new Object[] { aggregate.ToString(), alternativeProperty });
                        return new ProjectionOutput() { isSucess = true, aliasColumnName = propertyName.ToString(), propertyName = propertyName.ToString(), alternativeProjection = _aggregateProjection, alternativePropertyName = alternativeProperty, aggregationType = aggregationType, alternativeAggregation = alterntiveColumnRequest.getAltenativeAggregationType() };
                    }
                }
                else
                {
                    // In the nested form, the inner projection is rewritten with the mapped
                    // aggregation type, and the result is wrapped through the (string,
                    // IProjection) constructor. A name that maps to None leaves a property handler
                    // underneath asking for a Filter column.
                    ProjectionInput tempProjectionInput = new ProjectionInput()
                    {
                        isFromCriteria = projectionInput.isFromCriteria,
                        abstractSourceMapper = projectionInput.abstractSourceMapper,
                        criteriaTransformer = projectionInput.criteriaTransformer,
                        projection = (IProjection)projection,
                        aggreationType = aggregationType,
                        value = projectionInput.value,
                        filter = projectionInput.filter
                    };
                    ProjectionOutput projectionResult = projectionTransformers[projection.GetType().Name](tempProjectionInput);
                    if (projectionResult.isSucess)
                    {
                        ConstructorInfo _constructor = typeof(AggregateProjection).GetConstructor(bindingFlags, null, new Type[2] { typeof(string), typeof(IProjection) }, null);
                        IProjection _aggregateProjection = (IProjection)_constructor.Invoke(new Object[] { aggregate.ToString(), projectionResult.alternativeProjection });
                        return new ProjectionOutput() { isSucess = true, aliasColumnName = projectionResult.aliasColumnName, propertyName = projectionResult.propertyName, alternativeProjection = _aggregateProjection, alternativePropertyName = projectionResult.alternativePropertyName, alternativeAggregation = projectionResult.alternativeAggregation, aggregationType = aggregationType };
                    }
                }
            }
            catch (Exception) { }
            return new ProjectionOutput();
        }

        /// <summary>
        /// Rewrites a ConditionalProjection: the condition goes through the criterion handler
        /// registry, then each branch through the projection handlers, and a new
        /// ConditionalProjection is built from the three results.
        /// </summary>
        public static ProjectionOutput ConditionalProjection(ProjectionInput projectionInput)
        {
            try
            {
                IProjection projection = projectionInput.projection;
                IProjection whenTrue = (IProjection)typeof(ConditionalProjection).GetField("whenTrue", bindingFlags).GetValue(projection);
                IProjection whenFalse = (IProjection)typeof(ConditionalProjection).GetField("whenFalse", bindingFlags).GetValue(projection);
                ICriterion criterion = (ICriterion)typeof(ConditionalProjection).GetField("criterion", bindingFlags).GetValue(projection);
                CriterionInput criterionInput = new CriterionInput
                {
                    criteriaTransformer = projectionInput.criteriaTransformer,
                    criterion = criterion
                };
                // The criterion is rewritten first; if that fails, the branches are never
                // examined.
                CriterionOutput criterionResult = RegisterCriteironTransformerFunctions.criterionTransformerFunciton[criterion.GetType().Name](criterionInput);
                if (!criterionResult.isSucess) return new ProjectionOutput();

                // Both branches share one input marked isFromCriteria = true, whatever the caller
                // passed, with no aggregation, value or filter.
                ProjectionInput tempProjectionInput = new ProjectionInput
                {
                    abstractSourceMapper = projectionInput.abstractSourceMapper,
                    criteriaTransformer = projectionInput.criteriaTransformer,
                    isFromCriteria = true,
                    projection = whenTrue
                };

                // Branch success is judged by a non-null alternativeProjection, not by isSucess. A
                // null result from either branch fails the whole conditional.
                IProjection whenTrueProjection = projectionTransformers[whenTrue.GetType().Name](tempProjectionInput)?.alternativeProjection;

                if (whenTrueProjection == null) return new ProjectionOutput();
                tempProjectionInput.projection = whenFalse;
                ProjectionOutput whenFalseProjectionOutput = projectionTransformers[whenFalse.GetType().Name](tempProjectionInput);
                if (whenFalseProjectionOutput?.alternativeProjection == null) return new ProjectionOutput();

                ConditionalProjection _projection = new ConditionalProjection(criterionResult.alternativeCriteiron, whenTrueProjection, whenFalseProjectionOutput.alternativeProjection);

                return new ProjectionOutput() { alternativeProjection = _projection, isSucess = true };
            }
            catch (Exception) { }
            return new ProjectionOutput();
        }

        /// <summary>
        /// A constant refers to no column, so it is returned unchanged as a success.
        /// </summary>
        public static ProjectionOutput ConstantProjection(ProjectionInput projectionInput)
        {
            try
            {
                return new ProjectionOutput { alternativeProjection = projectionInput.projection, isSucess = true };
            }
            catch (Exception) { }
            return new ProjectionOutput();
        }

        /// <summary>
        /// Unwraps a Distinct and rewrites its inner projection with aggregation Group. The child's
        /// alternative projection is returned as it is, not wrapped in a new Distinct, together
        /// with the child's property and alias names.
        /// </summary>
        public static ProjectionOutput DistinctProjection(ProjectionInput projectionInput)
        {
            try
            {
                Distinct distinct = (Distinct)projectionInput.projection;
                IProjection projection = (IProjection)typeof(Distinct).GetField("projection", bindingFlags).GetValue(distinct);
                ProjectionInput tempProjectionInput = new ProjectionInput
                {
                    isFromCriteria = projectionInput.isFromCriteria,
                    projection = projection,
                    abstractSourceMapper = projectionInput.abstractSourceMapper,
                    aggreationType = AggregationType.Group,
                    criteriaTransformer = projectionInput.criteriaTransformer
                };

                ProjectionOutput tempProjectionOutput = projectionTransformers[projection.GetType().Name](tempProjectionInput);
                if (tempProjectionOutput.isSucess)
                {
                    IProjection _projection = tempProjectionOutput.alternativeProjection;
                    return new ProjectionOutput { isSucess = true, alternativeProjection = _projection, propertyName = tempProjectionOutput.propertyName, aliasColumnName = tempProjectionOutput.aliasColumnName };
                }
            }
            catch (Exception) { }
            return new ProjectionOutput();
        }
        /// <summary>
        /// for load criteria when null condition comes for loading all columns
        /// ( ICriteria criteria=session.createCriteria(typeof(some Class) which returns conditionalProjection with Identifier
        /// )
        /// </summary>
        public static ProjectionOutput IdentifierProjection(ProjectionInput projectionInput)
        {
            try
            {
                // The identifier column names come from the criteria transformer's source class,
                // so criteriaTransformer must be set. One mapper request, built once with no
                // property name and no aggregation, is made for each identifier column; a null
                // answer for any of them fails the whole projection.
                string[] idColumns = Zalmevan.ProductCore.AutomatedDataCollection.LocalUtil.GetIdColumns(projectionInput.criteriaTransformer.sourceClassType);
                IAlternativeColumnInput alternativeColumnValidator = new AlternativeColumnInput("", AggregationType.None, isAggregate: false, isFilter: projectionInput.isFromCriteria, functionName: projectionInput.functionName);
                List<string> alternativePropertyNames = new List<string>();
                foreach (string property in idColumns)
                {
                    string alternativePropertyName = projectionInput.abstractSourceMapper.getALternativeColumn(alternativeColumnValidator)?.getALtenativeColumnName();
                    if (alternativePropertyName == null)
                        return new ProjectionOutput();
                    else
                        alternativePropertyNames.Add(alternativePropertyName);
                }
                // Each replacement column is projected under its original identifier name, paired
                // by position. Example: identifier "Id" answered with "src_id" gives
                // Alias(Property("src_id"), "Id"). With no identifier columns, the result is an
                // empty list marked as a success.
                ProjectionList _projectionList = Projections.ProjectionList();
                for (int i = 0; i < alternativePropertyNames.Count(); i++)
                {
                    _projectionList.Add(Projections.Alias(Projections.Property(alternativePropertyNames[i]), idColumns[i]));
                }
                return new ProjectionOutput() { alternativeProjection = _projectionList, isSucess = true };
            }
            catch (Exception) { }
            return new ProjectionOutput();
        }

        /// <summary>
        /// Builds the projection for a replacement column from the mapper's aggregation. An
        /// aggregation with no case here falls back to the requested one, by calling itself with
        /// that value in both places; when the requested one is None, the result is null.
        /// </summary>
        public static IProjection getAlternativeProjection(string propertyName, AggregationType aggregationType, AggregationType alternativeAggregationType)
        {
            switch (alternativeAggregationType)
            {
                case AggregationType.Avg: return new AvgProjection(propertyName);
                case AggregationType.Max: return Projections.Max(propertyName);
                case AggregationType.Min: return Projections.Min(propertyName);
                case AggregationType.Sum: return Projections.Sum(propertyName);
                case AggregationType.CountDistinct: return Projections.CountDistinct(propertyName);
                case AggregationType.Count:
                    {
                        // A count over "*" becomes a row count rather than a COUNT on a column
                        // named "*".
                        if (propertyName.Equals("*"))
                        {
                            return Projections.RowCount();
                        }
                        return Projections.Count(propertyName);
                    }
                case AggregationType.Group: return Projections.GroupProperty(propertyName);
                default:
                    {
                        if (!aggregationType.Equals(AggregationType.None))
                        {
                            return getAlternativeProjection(propertyName, aggregationType, aggregationType);
                        }
                    }
                    break;
            }
            return null;
        }

        /// <summary>
        /// None, Filter and All have no case in getAlternativeProjection's switch, so
        /// PropertyProjection does not aggregate anew for them; every other value counts as valid.
        /// The non-short-circuit | evaluates all three comparisons, which have no side effects.
        /// </summary>
        public static bool isValidProjectionType(AggregationType aggregationType)
        {
            if (aggregationType.Equals(AggregationType.None)
                 | aggregationType.Equals(AggregationType.Filter)
                 | aggregationType.Equals(AggregationType.All)
                 )
                return false;
            else
                return true;
        }
    }
}
