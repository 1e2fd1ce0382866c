/*
 * Rewrites an NHibernate criteria query on a source entity into a matching query on another mapped
 * entity, using the source mappers registered in the configured providers. getTranformedCriteria
 * ranks the candidate mappers by the target type's row count, smallest first, and tries each one
 * through a fresh instance of this class. For each try, transformCriteria copies the source's
 * restrictions, projection and orderings, then translates them in a fixed order: restrictions,
 * then projections, then orderings. Each part is translated by transformer functions looked up by
 * the runtime type name of the criterion or projection. The mapper's integrity check and required
 * filters decide whether the result is accepted; if not, the original criteria is returned. The
 * static compare and helper methods run both queries and check that their results agree, and they
 * also build filter lists and projection details.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Models;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Criterion;
using NHibernate.Engine;
using NHibernate.Impl;
using NHibernate.Metadata;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using static NHibernate.Impl.CriteriaImpl;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine
{
    /// <summary>
    /// Stateful: each instance holds the pieces pulled from one source criteria and their
    /// translations, so one instance serves one transformation attempt.
    /// </summary>
    public class ICriteriaTransFormer
    {
        public Type sourceClassType { get; set; }
        public ICriteria sourceCriteria { get; set; }
        public ICriteria targetCriteria { get; set; }
        /// <summary>
        /// Filters recorded while translating restrictions. Entries are only added during
        /// translation, and checkFilterConditions rewrites the list in place.
        /// </summary>
        public List<Filter> filters = new List<Filter>();
        public bool isConvertToSourceType;
        /// <summary>
        /// criterions, projections and orderEntries are filled by extractDataFromSourceCriteria
        /// from the source criteria; the alternative* fields hold their translations for the target
        /// type.
        /// </summary>
        public List<CriterionEntry> criterions;
        public IProjection alternativeProjections;

        public List<CriterionEntry> alterntiveCriterions;
        public List<OrderEntry> alternativeOrderEntries;
        /// <summary>
        /// Maps a source projection property name to the alias or alternative property used for it
        /// in the target projection. transformProjections fills it and transformOrder reads it, so
        /// projections must be translated before orderings.
        /// </summary>
        public Dictionary<string, string> projectionAlternativePropertyName = new Dictionary<string, string>();
        public IProjection projections;
        public List<OrderEntry> orderEntries;
        internal AbstractSourceMapper abstractSourceMapper;
        /// <summary>
        /// Static reference to the configured provider dictionary, shared by all instances.
        /// </summary>
        public static Dictionary<Type, SourceMapperProvider> sourceMapperProviders = Confugirations.sourceMapperProviders;

        public ICriteriaTransFormer(AbstractSourceMapper abstractSourceMapper)
        {
            this.abstractSourceMapper = abstractSourceMapper;
            this.sourceClassType = abstractSourceMapper.getSourceType();
        }

        /// <summary>
        /// Translates each source restriction with the transformer function registered under the
        /// criterion's runtime type name. A missing registration throws KeyNotFoundException, and
        /// the catch turns that into a false return.
        /// </summary>
        public bool transformCriterion(List<CriterionEntry> criterionEntries)
        {
            try
            {
                alterntiveCriterions = new List<CriterionEntry>();
                // Looked up by reflection once before the loop, then used to build each
                // CriterionEntry bound to targetCriteria.
                ConstructorInfo constructor = typeof(CriterionEntry).GetConstructor(RegisterCriteironTransformerFunctions.bindingFlags, null, new Type[] { typeof(ICriterion), typeof(ICriteria) }, null);
                // One input object is reused for every criterion; only its criterion field changes
                // per iteration.
                CriterionInput criterionInput = new CriterionInput();
                criterionInput.criteriaTransformer = this;
                foreach (CriterionEntry criterionEntry in criterionEntries)
                {
                    ICriterion criterion = criterionEntry.Criterion;
                    criterionInput.criterion = criterion;
                    var criteriaOutput = RegisterCriteironTransformerFunctions.criterionTransformerFunciton[criterion.GetType().Name].Invoke(criterionInput);
                    // A criterion can both yield a filter and a translated criterion. One that
                    // fails to translate does not fail this method: its filter is flagged
                    // isFilterToBeRemoved, and checkFilterConditions later decides whether that is
                    // acceptable. An output with neither flag set adds nothing to the target
                    // criteria.
                    if (criteriaOutput.canConvertToFilter)
                        filters.Add(getFitlerFromCriterionOutput(criteriaOutput));
                    if (criteriaOutput.isSucess)
                    {
                        // targetCriteria must already exist, so extractDataFromSourceCriteria has
                        // to run before this method.
                        CriterionEntry entry = (CriterionEntry)constructor.Invoke(new object[] { criteriaOutput.alternativeCriteiron, targetCriteria });
                        alterntiveCriterions.Add(entry);
                    }
                }
                return true;

            }
            catch (Exception es)
            {


            }
            return false;


        }


        /// <summary>
        /// Entry point: returns a translated criteria for the first mapper that succeeds, or the
        /// original criteria if no mapper succeeds or anything throws.
        /// </summary>
        public static ICriteria getTranformedCriteria(ICriteria criteria, bool isConvertToSourceType = true)
        {
            try
            {
                List<AbstractSourceMapper> abstractSourceMappers = new List<AbstractSourceMapper>();
                Type type = ((CriteriaImpl)criteria).GetRootEntityTypeIfAvailable();
                foreach (SourceMapperProvider sourceMapperProvider in sourceMapperProviders.Values)
                {
                    // Criteria without a projection accept only mappers that report they can be
                    // used without one; with a projection, every mapper for the root type is a
                    // candidate.
                    if (checkProjectionIsPresent(criteria))
                    {
                        abstractSourceMappers.AddRange(sourceMapperProvider.getSourceMappers(type));
                    }
                    else
                    {
                        abstractSourceMappers.AddRange(sourceMapperProvider.getSourceMappers(type).Where(x => x.canUseWithoutProjection()));
                    }
                }
                List<dynamic> abstractSourceMapperCounts = new List<dynamic>();
                foreach (AbstractSourceMapper abstractSourceMapper in abstractSourceMappers)
                {
                    Type Targettype = abstractSourceMapper.getTargetType();
                    Int64 rowCount = CommonUtils.getRowCountFromPersistantModelName(Targettype);
                    // Mappers whose target type reports a row count of zero are dropped and never
                    // tried.
                    if (rowCount != 0)
                    {
                        dynamic element = new ExpandoObject();
                        element.rowCount = rowCount;
                        element.abstractSourceMapper = abstractSourceMapper;
                        abstractSourceMapperCounts.Add(element);
                    }
                }
                // Sorts in ascending order of row count, so smaller target types are tried first.
                // For example, counts of 500, 20 and 0 give a try order of 20 and then 500, with 0
                // already dropped.
                abstractSourceMapperCounts.Sort(delegate (dynamic x, dynamic y)
                {
                    if (x.rowCount == y.rowCount) return 0;
                    else if (x.rowCount < y.rowCount) return -1;
                    else return 1;
                });
                foreach (dynamic abstractSourceMapper in abstractSourceMapperCounts.Select(x => x.abstractSourceMapper))
                {
                    ICriteriaTransFormer iCriteriaTransFormer = new ICriteriaTransFormer(abstractSourceMapper);
                    // A failed attempt leaves the source criteria untouched, so the next mapper
                    // starts from the same input.
                    ICriteria tranformedCritera = iCriteriaTransFormer.transformCriteria(criteria, isConvertToSourceType, out bool isSucess);
                    if (isSucess)
                        return tranformedCritera;
                }

            }
            catch (Exception es)
            {


            }
            return criteria;
        }
        /// <summary>
        /// Always sets isSucess to false first, and sets it to true only on the accepted path.
        /// Every other path, including exceptions, returns sourceCriteia unchanged.
        /// </summary>
        public ICriteria transformCriteria(ICriteria sourceCriteia, bool isConvertToSourceType, out bool isSucess)
        {
            isSucess = false;
            try
            {
                extractDataFromSourceCriteria(sourceCriteia);
                // Short-circuit order matters. transformCriterion needs targetCriteria from the
                // extract step, and transformOrder reads projectionAlternativePropertyName, which
                // transformProjections fills. If an earlier step fails, the later ones are not
                // run.
                if (!transformCriterion(criterions) || !transformProjections(projections) || !transformOrder(orderEntries))
                    return sourceCriteia;
                // Extra restrictions demanded by the mapper are appended as entries bound to
                // targetCriteria; a null list adds nothing.
                List<ICriterion> filtersToBeAdded = abstractSourceMapper.getFilersToBeAdded();
                if (filtersToBeAdded != null)
                    alterntiveCriterions.AddRange(filtersToBeAdded.Select(x => createCriterionEntry(x, targetCriteria)));
                // The mapper's required filters are converted against the source type and matched
                // with the filters gathered from the query. Any flagged filter without a match
                // fails this check.
                if (abstractSourceMapper.checkIntegrity() && checkFilterConditions(this.filters, CommonUtils.convertICriterionToFilter(abstractSourceMapper.getFiltersShouldBePresent(), this.sourceClassType)))
                {
                    // Alternatives are installed first, then paging, caching and the result
                    // transformer are copied from the source.
                    setALternativePropertiesToTargetCriteria(targetCriteria);
                    setPropertiesFromSourceCriteriaToTargetCriteria(sourceCriteia, targetCriteria, isConvertToSourceType);
                    Log.Info($"the  source type is : {abstractSourceMapper.getSourceType().Name} and the target type is :{abstractSourceMapper.getTargetType().Name} \n the tranformed  sql is :  {getSqlFromCriteira(targetCriteria)}");
                    isSucess = true;
                    return this.targetCriteria;
                }

            }
            catch (Exception es)
            {
                Log.Exception(es);
            }
            return sourceCriteia;
        }

        /// <summary>
        /// Builds a projection of every mapped column of the source type, each aliased to its own
        /// property name, so an AliasToBeanResultTransformer can fill source objects from the
        /// target query. A composite identifier contributes its component property names, and a
        /// simple one contributes its identifier name. For example, a component id with parts A and
        /// B plus a property C gives aliases A, B, C.
        /// </summary>
        public IProjection getProjectionForType()
        {
            List<string> propertiesntNames = new List<string>();
            IClassMetadata classMetadata = DBService.GetSession(false).SessionFactory.GetClassMetadata(sourceClassType);
            if (classMetadata.IdentifierType.IsComponentType)
            {

                NHibernate.Type.ComponentType componenetType = (NHibernate.Type.ComponentType)classMetadata.IdentifierType;
                for (int i = 0; i < componenetType.PropertyNames.Length; i++)
                {
                    propertiesntNames.Add(componenetType.PropertyNames[i]);
                }
            }
            else
            {
                propertiesntNames.Add(classMetadata.IdentifierPropertyName);
            }
            propertiesntNames.AddRange(classMetadata.PropertyNames);
            ProjectionList projectionList = Projections.ProjectionList();
            foreach (string properNameString in propertiesntNames)
            {

                projectionList.Add(Projections.Alias(Projections.Property(properNameString), properNameString));
            }
            return projectionList;

        }

        /// <summary>
        /// Writes to the targetCriteria field rather than the parameter. It replaces CriteriaImpl's
        /// private criteria and orderEntries lists by reflection, installing the entries built
        /// through the non-public constructors. A null alternative leaves that part as it is.
        /// </summary>
        public void setALternativePropertiesToTargetCriteria(ICriteria criteria)
        {
            if (alternativeProjections != null)
                targetCriteria.SetProjection(new IProjection[] { alternativeProjections });
            if (alterntiveCriterions != null)
                targetCriteria.GetType().GetField("criteria", RegisterCriteironTransformerFunctions.bindingFlags).SetValue(targetCriteria, alterntiveCriterions);
            if (alternativeOrderEntries != null)
                targetCriteria.GetType().GetField("orderEntries", RegisterCriteironTransformerFunctions.bindingFlags).SetValue(targetCriteria, alternativeOrderEntries);
        }
        /// <summary>
        /// Creates targetCriteria for the mapper's target type on the source's session, or with no
        /// session if the source has none. It then captures the source restrictions, projection and
        /// orderings.
        /// </summary>
        public void extractDataFromSourceCriteria(ICriteria sourceCriteria)
        {
            CriteriaImpl sourceCriteriaImpl = sourceCriteria as CriteriaImpl;
            SessionImpl sessionImpl = (sourceCriteria as CriteriaImpl).Session != null ? (sourceCriteria as CriteriaImpl).Session as NHibernate.Impl.SessionImpl : null;
            Type targetType = abstractSourceMapper.getTargetType();
            this.targetCriteria = new CriteriaImpl(targetType, sessionImpl);
            // These casts require that the returned sequences are List instances; otherwise an
            // InvalidCastException reaches transformCriteria's catch.
            this.criterions = (List<CriterionEntry>)sourceCriteriaImpl.IterateExpressionEntries();
            this.projections = sourceCriteriaImpl.Projection;
            this.orderEntries = (List<OrderEntry>)sourceCriteriaImpl.IterateOrderings();

        }

        /// <summary>
        /// Copies paging, timeout, fetch size and cache settings as they are. The result
        /// transformer is replaced by an AliasToBeanResultTransformer for the source type when
        /// isConvertToSourceType is set, which relies on projection aliases equal to the source
        /// property names.
        /// </summary>
        public void setPropertiesFromSourceCriteriaToTargetCriteria(ICriteria sourceCriteria, ICriteria targetCriteria, bool isConvertToSourceType)
        {
            CriteriaImpl sourceCriteriaImpl = sourceCriteria as CriteriaImpl;
            int firstResult = sourceCriteriaImpl.FirstResult;
            int maxResults = sourceCriteriaImpl.MaxResults;
            IResultTransformer resultTransformer = isConvertToSourceType ? new AliasToBeanResultTransformer(sourceClassType) : sourceCriteriaImpl.ResultTransformer;
            int timeout = sourceCriteriaImpl.Timeout;
            int fetchSize = sourceCriteriaImpl.FetchSize;
            bool cacheable = sourceCriteriaImpl.Cacheable;
            string cacheRegion = sourceCriteriaImpl.CacheRegion;
            string comment = sourceCriteriaImpl.Comment;
            // flushMode and cacheMode are read from private fields by reflection; each is applied
            // only when non-null.
            object flushMode = sourceCriteriaImpl.GetType().GetField("flushMode", RegisterCriteironTransformerFunctions.bindingFlags).GetValue(sourceCriteriaImpl);
            object cacheMode = sourceCriteriaImpl.GetType().GetField("cacheMode", RegisterCriteironTransformerFunctions.bindingFlags).GetValue(sourceCriteriaImpl);
            targetCriteria.SetFirstResult(firstResult);
            targetCriteria.SetMaxResults(maxResults);
            targetCriteria.SetResultTransformer(resultTransformer);
            targetCriteria.SetTimeout(timeout);
            targetCriteria.SetFetchSize(fetchSize);
            targetCriteria.SetCacheable(cacheable);
            if (cacheRegion != null)
                targetCriteria.SetCacheRegion(cacheRegion);
            if (comment != null)
                targetCriteria.SetComment(comment);
            if (flushMode != null)
                targetCriteria.SetFlushMode((NHibernate.FlushMode)flushMode);
            if (cacheMode != null)
                targetCriteria.SetCacheMode((CacheMode)cacheMode);

        }



        /// <summary>
        /// With no source projection, a full projection of the source type is translated instead,
        /// so the target query always selects explicit columns. Any element that fails translation
        /// fails the whole method.
        /// </summary>
        public bool transformProjections(IProjection Iprojection)
        {
            try
            {
                if (Iprojection == null)
                    Iprojection = getProjectionForType();
                ProjectionInput projectionInput = new ProjectionInput();
                projectionInput.abstractSourceMapper = this.abstractSourceMapper;
                projectionInput.criteriaTransformer = this;
                // Compared by simple type name, so only a projection whose runtime type is named
                // like ProjectionList takes the per-element path.
                if (Iprojection.GetType().Name.Equals(typeof(ProjectionList).Name))
                {
                    alternativeProjections = Projections.ProjectionList();
                    ProjectionList projectionList = (ProjectionList)Iprojection;
                    for (int i = 0; i < projectionList.Length; i++)
                    {
                        projectionInput.projection = projectionList[i];
                        ProjectionOutput project = RegisterProjectionTransformerFunctions.projectionTransformers[projectionList[i].GetType().Name].Invoke(projectionInput);
                        if (!project.isSucess)
                            return false;
                        // When the translation is a single projection with no alias column, it is
                        // wrapped in an AliasedProjection named after the source property name.
                        // This keeps the result column name the source expects.
                        // AliasedProjection's constructor is non-public, so it is reached by
                        // reflection.
                        if (project.alternativeProjection.GetType() != typeof(ProjectionList) && project.aliasColumnName.IsNullOrEmpty())
                        {
                            ConstructorInfo constructor = typeof(NHibernate.Criterion.AliasedProjection).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new Type[]
                       {
                        typeof(IProjection),
                        typeof(string)
                       }, null);
                            ((ProjectionList)alternativeProjections).Add((IProjection)constructor.Invoke(new object[]
                            {
                          project.alternativeProjection,
                          project.propertyName
                            }));
                        }
                        else
                        {
                            ((ProjectionList)alternativeProjections).Add(project.alternativeProjection);
                        }
                        // Records the name used in the target for later ordering. For example,
                        // propertyName "price" with aliasColumnName null and
                        // alternativePropertyName "p_total" is stored as "price" mapped to
                        // "p_total".
                        if (project.propertyName != null)
                            this.projectionAlternativePropertyName[project.propertyName] = project.aliasColumnName != null ? project.aliasColumnName : project.alternativePropertyName;

                    }

                }
                else
                {
                    // Unlike the list branch, this branch records nothing in
                    // projectionAlternativePropertyName, so orderings on the property are resolved
                    // through the mapper's getALternativeColumn.
                    projectionInput.projection = Iprojection;
                    ProjectionOutput project = RegisterProjectionTransformerFunctions.projectionTransformers[Iprojection.GetType().Name].Invoke(projectionInput);
                    if (!project.isSucess)
                        return false;
                    if (project.alternativeProjection.GetType() != typeof(ProjectionList) && project.aliasColumnName.IsNullOrEmpty())
                    {
                        ConstructorInfo constructor = typeof(NHibernate.Criterion.AliasedProjection).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new Type[]
                       {
                        typeof(IProjection),
                        typeof(string)
                       }, null);
                        alternativeProjections = (IProjection)constructor.Invoke(new object[]
                        {
                          project.alternativeProjection,
                          project.propertyName
                        });
                    }
                    else
                    {
                        alternativeProjections = project.alternativeProjection;
                    }
                }
                return true;
            }
            catch (Exception es)
            {
                Log.Exception(es);
            }
            return false;
        }

        /// <summary>
        /// Rebuilds each ordering for the target type. It reads the Order's private propertyName,
        /// projection, ascending and ignoreCase fields by reflection. Any ordering that cannot be
        /// mapped fails the whole method.
        /// </summary>
        public bool transformOrder(List<OrderEntry> orderEntries)
        {
            try
            {
                alternativeOrderEntries = new List<OrderEntry>();
                ConstructorInfo constructor = typeof(NHibernate.Impl.CriteriaImpl.OrderEntry).GetConstructor(RegisterCriteironTransformerFunctions.bindingFlags, null, new Type[] { typeof(NHibernate.Criterion.Order), typeof(ICriteria) }, null);
                foreach (OrderEntry orderEntry in orderEntries)
                {
                    Order order = orderEntry.Order;
                    object propertyName = order.GetType().GetField("propertyName", RegisterCriteironTransformerFunctions.bindingFlags).GetValue(order);
                    object projection = order.GetType().GetField("projection", RegisterCriteironTransformerFunctions.bindingFlags).GetValue(order);
                    bool ascending = (bool)order.GetType().GetField("ascending", RegisterCriteironTransformerFunctions.bindingFlags).GetValue(order);
                    bool ignoreCase = (bool)order.GetType().GetField("ignoreCase", RegisterCriteironTransformerFunctions.bindingFlags).GetValue(order);
                    // A property ordering is resolved first through the projection mapping.
                    // Otherwise the mapper is asked for an alternative column with no aggregation,
                    // and a null answer returns false.
                    if (propertyName != null)
                    {
                        string alternativePropertyName = null;
                        if (projectionAlternativePropertyName.ContainsKey(propertyName.ToString()))
                        {
                            alternativePropertyName = projectionAlternativePropertyName[propertyName.ToString()];
                        }
                        else
                        {
                            AlternativeColumnInput alternativeColumnInput = new AlternativeColumnInput(propertyName.ToString(), AggregationType.None, false, false, "");
                            alternativePropertyName = abstractSourceMapper.getALternativeColumn(alternativeColumnInput)?.getALtenativeColumnName();
                        }
                        if (alternativePropertyName == null)
                            return false;
                        Order alternativeOrder = new NHibernate.Criterion.Order(alternativePropertyName, ascending);
                        if (ignoreCase)
                            alternativeOrder.IgnoreCase();
                        OrderEntry entry = (NHibernate.Impl.CriteriaImpl.OrderEntry)constructor.Invoke(new object[] { alternativeOrder, targetCriteria });
                        alternativeOrderEntries.Add(entry);
                    }
                    else
                    {
                        // A projection ordering is translated with isFromCriteria set to false,
                        // and the resulting projection becomes the order target.
                        ProjectionInput projectionInput = new ProjectionInput();
                        projectionInput.isFromCriteria = false;
                        projectionInput.abstractSourceMapper = abstractSourceMapper;
                        projectionInput.criteriaTransformer = this;
                        projectionInput.projection = (IProjection)projection;
                        ProjectionOutput project = RegisterProjectionTransformerFunctions.projectionTransformers[projection.GetType().Name].Invoke(projectionInput);
                        if (!project.isSucess)
                            return false;
                        Order alternativeOrder = new NHibernate.Criterion.Order(project.alternativeProjection, ascending);
                        if (ignoreCase)
                            alternativeOrder.IgnoreCase();
                        OrderEntry entry = (NHibernate.Impl.CriteriaImpl.OrderEntry)constructor.Invoke(new object[] { alternativeOrder, targetCriteria });
                        alternativeOrderEntries.Add(entry);

                    }

                }

                return true;
            }
            catch (Exception es)
            {
            }
            return false;
        }

        /// <summary>
        /// Turns restrictions into filters by running them through the transformer functions
        /// against an EmptyAbstractSourceMapper for the given criteria. It temporarily swaps in
        /// that mapper and a fresh filter list. Both are restored after the try, so they are
        /// restored even when a transformer throws; in that case the filters gathered so far are
        /// returned. Null or empty input returns an empty list.
        /// </summary>
        public List<Filter> convertCriterionToFilter(List<ICriterion> criterions, ICriteria criteria)
        {
            List<Filter> filters = new List<Filter>();
            if (criterions != null && criterions.Count() > 0)
            {
                AbstractSourceMapper oldAbstractSourceMapper = abstractSourceMapper;
                List<Filter> originalFilters = this.filters;
                try
                {
                    abstractSourceMapper = new EmptyAbstractSourceMapper(criteria);
                    this.filters = filters;
                    CriterionInput criterionInput = new CriterionInput();
                    criterionInput.criteriaTransformer = this;

                    foreach (ICriterion criterion in criterions)
                    {
                        criterionInput.criterion = criterion;
                        CriterionOutput criterionOutput = RegisterCriteironTransformerFunctions.criterionTransformerFunciton[criterion.GetType().Name].Invoke(criterionInput);
                        if (criterionOutput.canConvertToFilter)
                            filters.Add(getFitlerFromCriterionOutput(criterionOutput));
                    }
                }
                catch (Exception e)
                {

                }
                this.filters = originalFilters;
                abstractSourceMapper = oldAbstractSourceMapper;
            }
            return filters;
        }
        /// <summary>
        /// CriterionEntry's constructor is non-public, so it is called by reflection.
        /// </summary>
        public CriterionEntry createCriterionEntry(ICriterion criterion, ICriteria critera)
        {
            ConstructorInfo constructor = typeof(CriterionEntry).GetConstructor(RegisterCriteironTransformerFunctions.bindingFlags, null, new Type[] { typeof(ICriterion), typeof(ICriteria) }, null);
            return (CriterionEntry)constructor.Invoke(new object[] { criterion, critera });

        }
        /// <summary>
        /// Returns a fixed message instead of SQL when the criteria has no session.
        /// </summary>
        public static string getSqlFromCriteira(ICriteria criteria)
        {

            CriteriaImpl criteria1 = criteria as CriteriaImpl;
            ISessionImplementor session = criteria1.Session;
            if (session != null)
                return criteria.GetSql();
            return "can't get sql because the session is null for the criteria";
        }

        /// <summary>
        /// Clones both criteria as detached criteria and binds them to a new session, which is
        /// disposed after the comparison. Mapped objects are compared property by property, and raw
        /// rows are compared value by value.
        /// </summary>
        public static bool compareResult(ICriteria sourceCriteria, ICriteria targetCritera, bool isConvertToSourceType)
        {


            ConvertedDetachedCriteria sourceDetachedCriteria = new ConvertedDetachedCriteria(CriteriaTransformer.Clone(sourceCriteria));
            ConvertedDetachedCriteria targetDetachedCriteria = new ConvertedDetachedCriteria(CriteriaTransformer.Clone(targetCritera));
            using (ISession session = DBService.GetSession(false))
            {
                if (isConvertToSourceType)
                {
                    return comparingPersistantObject(sourceDetachedCriteria.GetExecutableCriteria(session), targetDetachedCriteria.GetExecutableCriteria(session));
                }
                else
                {
                    return comparingPlainObjectResult(sourceDetachedCriteria.GetExecutableCriteria(session), targetDetachedCriteria.GetExecutableCriteria(session));

                }
            }
        }

        /// <summary>
        /// Compares results by position, so equal sets in a different order count as a mismatch.
        /// Rows that are both object[] are compared element by element, and other rows are compared
        /// with Equals. Two nulls count as equal. A null source value with a non-null target value
        /// throws inside Equals, and the catch returns false.
        /// </summary>
        public static bool comparingPlainObjectResult(ICriteria sourceCriteria, ICriteria targetCriteria)
        {

            try
            {
                IList<object> sourceResults = sourceCriteria.List<object>();
                IList<object> targetResults = targetCriteria.List<object>();
                Log.Info("\n the source Result is " + sourceResults.ToJsonString());
                Log.Info("\n the target Result is " + targetResults.ToJsonString());
                if (sourceResults.Count() != targetResults.Count())
                    return false;
                for (int i = 0; i < sourceResults.Count(); i++)
                {
                    if ((sourceResults[i].GetType().Equals(typeof(object[])) && (targetResults[i].GetType().Equals(typeof(object[])))))
                    {
                        object[] properties = (object[])sourceResults[i];
                        object[] targetpropertyDescriptors = (object[])targetResults[i];
                        if (properties.Count() != targetpropertyDescriptors.Count())
                        {
                            return false;
                        }
                        for (int j = 0; j < properties.Count(); j++)
                        {
                            if (properties[j] == null && targetpropertyDescriptors[j] == null)
                                continue;
                            if (!properties[j].Equals(targetpropertyDescriptors[j]))
                            {
                                Log.Info($"smae upto {i}");
                                return false;

                            }

                        }

                    }
                    else
                    {
                        if (sourceResults[i] == null && targetResults[i] == null)
                            continue;
                        if (!sourceResults[i].Equals(targetResults[i]))
                        {
                            Log.Info($"smae upto {i}");
                            return false;
                        }

                    }

                }
                return true;
            }
            catch (Exception es)
            {
                Log.Exception(es);
            }
            return false;
        }
        /// <summary>
        /// Uses the property descriptors of the source's root entity type for both result lists, so
        /// both sides must expose those properties. For example, targets built by an
        /// AliasToBeanResultTransformer for the source type. Comparison is by position and counts
        /// must match. Null handling is the same as in comparingPlainObjectResult.
        /// </summary>
        public static bool comparingPersistantObject(ICriteria sourceCriteria, ICriteria targetCriteria)
        {

            try
            {
                Type type = getPersistantModelFromICriteria(sourceCriteria);
                IList sourceResults = sourceCriteria.List();
                IList targetResults = targetCriteria.List();
                Log.Info("/n the source results is " + sourceResults.ToJsonString());
                Log.Info("/n the target results is " + targetResults.ToJsonString());
                if (sourceResults.Count != targetResults.Count)
                    return false;
                PropertyDescriptorCollection propertyDescriptorCollection = PropertyDescriptorCollectionCache.Get(type);
                for (int i = 0; i < sourceResults.Count; i++)
                {
                    foreach (PropertyDescriptor propertyDescriptor in propertyDescriptorCollection)
                    {
                        object sourceValue = propertyDescriptor.GetValue(sourceResults[i]);
                        object targetValue = propertyDescriptor.GetValue(targetResults[i]);
                        if (sourceValue == null && targetValue == null)
                            continue;
                        if (!sourceValue.Equals(targetValue))
                        {
                            Log.Info($"same upto {i}");
                            return false;
                        }
                    }

                }
                return true;
            }
            catch (Exception es)
            {
            }
            return false;

        }

        public static Type getPersistantModelFromICriteria(ICriteria criteria)
        {
            CriteriaImpl criteria1 = criteria as CriteriaImpl;
            return criteria1.GetRootEntityTypeIfAvailable();
        }

        /// <summary>
        /// True when the criteria has an explicit projection; the cast requires a CriteriaImpl.
        /// </summary>
        public static bool checkProjectionIsPresent(ICriteria criteria)
        {
            CriteriaImpl criteria1 = criteria as CriteriaImpl;
            return criteria1.Projection != null;
        }

        /// <summary>
        /// isFilterToBeRemoved is set when the criterion did not translate. Such a filter is
        /// accepted only if checkFilterConditions finds it among the mapper's required filters.
        /// </summary>
        public static Filter getFitlerFromCriterionOutput(CriterionOutput criterionOutput)
        {

            Filter filter = new Filter();
            filter.criterionType = criterionOutput.CriteiornType;
            filter.altenativePropertyName = criterionOutput.alternativePropertyName;
            filter.isFilterToBeRemoved = !criterionOutput.isSucess;
            filter.isFromTransfromation = true;
            filter.@operator = criterionOutput.Operator;
            filter.propertyName = criterionOutput.actualPropertyName;
            filter.value = criterionOutput.value;
            return filter;
        }

        /// <summary>
        /// A filter is matched against the required filters either by equal property and operator
        /// when it has an alternative property name, or by Equals. Matched filters are dropped, and
        /// unmatched ones are kept by rewriting the list in place. For example, if the mapper
        /// requires status = 'A' and the query holds that untranslatable filter, it matches and
        /// passes. An untranslatable filter on another property has no match and returns false. A
        /// null filters list yields true.
        /// </summary>
        public static bool checkFilterConditions(List<Filter> filters, List<Filter> filtersToBeRemoved)
        {
            try
            {
                List<Filter> filtersTobeRetained = new List<Filter>();
                for (int i = 0; i < filters?.Count; i++)
                {
                    Filter filter = filters[i];
                    bool ifContains = false;
                    foreach (Filter filter1 in filtersToBeRemoved)
                    {
                        if (filter.propertyName == filter1.propertyName && filter.@operator == filter1.@operator && filter.altenativePropertyName != null)
                        {
                            ifContains = true;
                            break;
                        }
                        if (filter1.Equals(filter))
                        {
                            ifContains = true;
                            break;
                        }
                    }
                    if (!ifContains && filter.isFilterToBeRemoved)
                        return false;
                    if (!ifContains)
                        filtersTobeRetained.Add(filter);
                }
                filters?.Clear();
                filters?.AddRange(filtersTobeRetained);
                return filters?.Where(x => x.isFilterToBeRemoved)?.Count() > 0 ? false : true;
            }
            catch (Exception es)
            {
            }
            return false;
        }
        /// <summary>
        /// Reports the property name and aggregation type of each projection or list element, using
        /// a throwaway transformer with an EmptyAbstractSourceMapper. Unlike transformProjections,
        /// elements without a registered transformer are skipped. On an exception, the details
        /// gathered so far are returned.
        /// </summary>
        public static List<ProjectionDetails> getProjectionDetails(IProjection projection, Type criteriaType)
        {
            List<ProjectionDetails> projectionDetails = new List<ProjectionDetails>();
            try
            {

                EmptyAbstractSourceMapper emptyAbstractSourceMapper = new EmptyAbstractSourceMapper(criteriaType);
                ICriteriaTransFormer iCriteriaTransFormer = new ICriteriaTransFormer(emptyAbstractSourceMapper);
                ProjectionInput projectionInput = new ProjectionInput
                {
                    abstractSourceMapper = emptyAbstractSourceMapper,
                    criteriaTransformer = iCriteriaTransFormer
                };
                if (projection.GetType().Name.Equals(typeof(ProjectionList).Name))
                {
                    ProjectionList projectionList = (ProjectionList)projection;
                    for (int i = 0; i < projectionList.Length; i++)
                    {
                        projectionInput.projection = projectionList[i];
                        if (RegisterProjectionTransformerFunctions.projectionTransformers.ContainsKey(projectionList[i].GetType().Name))
                        {
                            var project = RegisterProjectionTransformerFunctions.projectionTransformers[projectionList[i].GetType().Name].Invoke(projectionInput);
                            projectionDetails.Add(new ProjectionDetails
                            {
                                propertyName = project.propertyName,
                                aggregationType = project.aggregationType

                            });
                        }
                    }

                }
                else
                {
                    projectionInput.projection = projection;
                    if (RegisterProjectionTransformerFunctions.projectionTransformers.ContainsKey(projection.GetType().Name))
                    {
                        var project = RegisterProjectionTransformerFunctions.projectionTransformers[projection.GetType().Name].Invoke(projectionInput);
                        projectionDetails.Add(new ProjectionDetails
                        {
                            propertyName = project.propertyName,
                            aggregationType = project.aggregationType

                        });
                    }

                }
            }
            catch (Exception)
            {
            }
            return projectionDetails;
        }
    }
}
