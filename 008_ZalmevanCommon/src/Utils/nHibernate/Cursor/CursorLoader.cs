/*
 * Extends NHibernate's CustomLoader so each row of a custom query is built straight from the data
 * reader, either as an entity or as a transformed projection. The metadata constructor copies the
 * cursor metadata and runs ProcessMetaData. For entities, this lines up identifier types and then
 * property types in ResultTypes, with matching column alias lists. During List<T>, the overridden
 * GetResultColumnOrRow builds each row from those types and aliases, and GetResultList returns the
 * rows unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using NHibernate;
using NHibernate.Engine;
using NHibernate.Impl;
using NHibernate.Loader;
using NHibernate.Loader.Custom;
using NHibernate.Param;
using NHibernate.Persister.Entity;
using NHibernate.Properties;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using NHibernate.Type;
using NHibernate.Util;

namespace Zalmevan.Common.Utils.nHibernate.Cursor;

public class CursorLoader : CustomLoader
{
    public CursorMetaData metaDataForCursor;
    public IEntityPersister entityPersiter;
    public IType IdentifyerType;
    public IType[] IdentifyerTypes;
    public IType[] PropertyTypes;
    /// <summary>
    /// Types used by the projection path; the entity path fills the inherited ResultTypes instead.
    /// </summary>
    public IType[] resultTypes;
    public string[] customResultColumnAlias;
    public IPropertyAccessor propertyAccessor;
    public int processId;
    /// <summary>
    /// Holds one alias list per entry of ResultTypes at the same index: key columns first, then one
    /// list of columns per property.
    /// </summary>
    public List<List<string>> entityResultColumnAlias { get; set; }
    public NHibernate.ITransaction transaction { get; set; }
    public ISessionImplementor sessionImpl { get; set; }
    public QueryParameters queryparameters { get; set; }
    public IResultTransformer resultTransformer { get; set; }

    /// <summary>
    /// Passes only to the base class; metaDataForCursor stays null, so GetResultObject and the
    /// metadata methods need the other constructor.
    /// </summary>
    public CursorLoader(ICustomQuery customQuery,
        ISessionFactoryImplementor factory) : base(customQuery, factory)
    {
    }

    public CursorLoader(ICustomQuery customQuery, SessionImpl session,
        CursorMetaData metaDataForCursor, int processId, NHibernate.ITransaction transaction,
        QueryParameters queryParameters) : base(customQuery, session.Factory)
    {
        this.metaDataForCursor = metaDataForCursor;
        this.entityPersiter = metaDataForCursor.entityPersister;
        this.resultTypes = metaDataForCursor.returnTypes;
        this.customResultColumnAlias = metaDataForCursor.columnALiasNames;
        // Chained accessor built from the basic property accessor followed by the field accessor.
        propertyAccessor = new ChainedPropertyAccessor(new[]
        {
            PropertyAccessorFactory.GetPropertyAccessor(null),
            PropertyAccessorFactory.GetPropertyAccessor("field")
        });
        this.transaction = transaction;
        this.processId = processId;
        sessionImpl = session;
        this.queryparameters = queryParameters;
        // Runs last, after metaDataForCursor is assigned, because ProcessMetaData reads that
        // field.
        ProcessMetaData(this.metaDataForCursor);
    }

    /// <summary>
    /// Works from the metaDataForCursor field rather than its argument. Entity metadata derives
    /// types and aliases from the persister; projection metadata takes the transformer, types and
    /// aliases as given.
    /// </summary>
    public void ProcessMetaData(CursorMetaData MetaDataForCusor)
    {
        entityPersiter = metaDataForCursor.entityPersister;
        if (metaDataForCursor.isProJectionMetaData != true)
        {
            IdentifyerType = entityPersiter.IdentifierType;
            setIdentifyerTypes();
            PropertyTypes = entityPersiter.PropertyTypes;
            // Needs IdentifyerTypes and PropertyTypes, both set just above.
            setResultTypesForEntity();
            setResultAliasesForEntity();
        }
        else
        {
            resultTransformer = metaDataForCursor.resultTranformer;
            resultTypes = metaDataForCursor.returnTypes;
            customResultColumnAlias = metaDataForCursor.columnALiasNames;
            propertyAccessor = new ChainedPropertyAccessor(new[]
            {
                PropertyAccessorFactory.GetPropertyAccessor(null),
                PropertyAccessorFactory.GetPropertyAccessor("field")
            });
        }
    }

    /// <summary>
    /// Uses only the first entity alias set. Each key alias becomes a one-column list, and each
    /// property contributes its full column alias array, matching the key-then-property order of
    /// ResultTypes; a two-part key with three properties gives five lists.
    /// </summary>
    public void setResultAliasesForEntity()
    {
        int noOfResultTypes = ResultTypes.Count();
        List<List<string>> entityResultColumnAlias = new List<List<string>>();
        string[] EntityKeyALias = metaDataForCursor.entityALias[0].SuffixedKeyAliases;
        int noOfKeyAliases = EntityKeyALias.Count();
        string[][] entityPropertyAlias = metaDataForCursor.entityALias[0].SuffixedPropertyAliases;
        for (int i = 0; i < EntityKeyALias.Count(); i++)
        {
            entityResultColumnAlias.Add(new List<string> { EntityKeyALias[i] });
        }

        for (int j = 0; j < entityPropertyAlias.Count(); j++)
        {
            List<string> columnAliases = new List<string>();
            columnAliases.AddRange(entityPropertyAlias[j]);
            entityResultColumnAlias.Add(columnAliases);
        }

        this.entityResultColumnAlias = entityResultColumnAlias;
    }

    /// <summary>
    /// Concatenates identifier types and then property types into the inherited ResultTypes; a
    /// two-part key with three properties gives five types.
    /// </summary>
    public void setResultTypesForEntity()
    {
        int noOfKeyTypes = IdentifyerTypes.Count();
        int noOfPropertyTypes = IdentifyerTypes.Count() + PropertyTypes.Count();
        List<IType> resultTypes = new List<IType>();
        for (int i = 0; i < noOfKeyTypes; i++)
        {
            resultTypes.Add(IdentifyerTypes[i]);
        }

        for (int j = 0; j < PropertyTypes.Count(); j++)
        {
            resultTypes.Add(PropertyTypes[j]);
        }

        ResultTypes = resultTypes.ToArray();
    }

    /// <summary>
    /// A component identifier is split into its subtypes so each key column is read separately; a
    /// simple identifier becomes a one-element array.
    /// </summary>
    public void setIdentifyerTypes()
    {
        if (IdentifyerType.IsComponentType)
        {
            ComponentType componentType = (ComponentType)IdentifyerType;
            IdentifyerTypes = new IType[componentType.Subtypes.Count()];
            for (int i = 0; i < componentType.Subtypes.Count(); i++)
            {
                IdentifyerTypes[i] = componentType.Subtypes[i];
            }
        }
        else
        {
            IdentifyerTypes = new IType[1];
            IdentifyerTypes[0] = IdentifyerType;
        }
    }

    /// <summary>
    /// These overrides forward to the base class and change no behavior.
    /// </summary>
    public override ILoadable[] EntityPersisters => base.EntityPersisters;


    public override SqlString SqlString => base.SqlString;

    protected override ICollectionAliases[] CollectionAliases => base.CollectionAliases;

    protected override IEntityAliases[] EntityAliases => base.EntityAliases;

    public override LockMode[] GetLockModes(IDictionary<string, LockMode> lockModes) =>
        base.GetLockModes(lockModes);

    protected override IEnumerable<IParameterSpecification> GetParameterSpecifications() =>
        base.GetParameterSpecifications();

    /// <summary>
    /// Ignores the row and transformer the base supplies and reads the reader's current row
    /// directly.
    /// </summary>
    protected override object GetResultColumnOrRow(object[] row, IResultTransformer resultTransformer,
        DbDataReader rs, ISessionImplementor session) => GetResultObject(rs, session);

    public object GetResultObject(DbDataReader rs, ISessionImplementor session)
    {
        return metaDataForCursor.isProJectionMetaData
            ? GetProjectedResultObject(rs, session)
            : GetEntityResultObject(rs, session);
    }

    /// <summary>
    /// Reads each result type from its alias columns. The first IdentifyerTypes.Count() values
    /// become key parts, and the rest become property values in persister order;
    /// entityResultColumnAlias needs at least as many lists as ResultTypes has entries.
    /// </summary>
    public object GetEntityResultObject(IDataReader rs, ISessionImplementor session)
    {
        object[] resultObject = new object[ResultTypes.Count()];
        IEntityAliases[] entityAlias = metaDataForCursor.entityALias;
        int noOfKeyTypes = IdentifyerTypes.Count();
        int noOfPropertyTypes = PropertyTypes.Count();
        object[] keys = new object[noOfKeyTypes];
        List<object> attributes = new List<object>();
        for (int i = 0; i < ResultTypes.Count(); i++)
        {
            if (i < noOfKeyTypes)
            {
                keys[i] = ResultTypes[i].NullSafeGet((DbDataReader)rs, entityResultColumnAlias[i].ToArray(), session, null);
            }
            else
            {
                attributes.Add(ResultTypes[i].NullSafeGet((DbDataReader)rs, entityResultColumnAlias[i].ToArray(), session, null));
            }
        }

        // create an instance of the entity on return
        var returnEntity = entityPersiter.Instantiate(null);
        // A composite key's parts are written onto the entity itself through the component type; a
        // simple key is set as the entity identifier.
        if (IdentifyerType.IsComponentType)
        {
            ComponentType component = (ComponentType)IdentifyerType;
            component.SetPropertyValues(returnEntity, keys);
        }
        else
        {
            entityPersiter.SetIdentifier(returnEntity, keys[0]);
        }

        // Property values must follow the persister's property order, which the alias lists were
        // built from.
        entityPersiter.SetPropertyValues(returnEntity, attributes.ToArray());
        return returnEntity;
    }

    /// <summary>
    /// Reads column i with resultTypes[i] and the single alias customResultColumnAlias[i], then has
    /// the transformer shape the tuple, using the metadata column names as aliases.
    /// </summary>
    public object GetProjectedResultObject(IDataReader rs, ISessionImplementor session)
    {
        Type resultClass = metaDataForCursor.ResultType;
        int noOfColumns = resultTypes.Count();
        string[] returnAliases = metaDataForCursor.columnNames;
        ISetter[] setters = new ISetter[metaDataForCursor.columnNames.Length];
        object[] resultObject = new object[noOfColumns];
        for (int i = 0; i < noOfColumns; i++)
        {
            resultObject[i] = resultTypes[i]
                .NullSafeGet((DbDataReader)rs, new string[] { customResultColumnAlias[i] }, session, null);
        }

        return resultTransformer.TransformTuple(resultObject, returnAliases);
    }

    /// <summary>
    /// Runs the query with the session and parameters stored by the constructor and copies the rows
    /// into a typed list; each row must be a T.
    /// </summary>
    public IList<T> List<T>()
    {
        List<T> results = new List<T>();
        ArrayHelper.AddAll(results, base.List(sessionImpl, queryparameters));
        return results;
    }

    /// <summary>
    /// Returns the rows unchanged, so the objects built per row are the final results.
    /// </summary>
    public override IList GetResultList(IList results, IResultTransformer resultTransformer)
        => results;
}
