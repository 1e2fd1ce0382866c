/*
 * Builds and owns the NHibernate configuration and session factory for the entity assemblies, and
 * answers metadata questions such as table, id, property and SQL types about mapped classes.
 * CreateConfiguration maps every exported type of each assembly by convention. Initialize stores
 * that configuration, builds the factory and runs a pending schema update, and Update later adds
 * one more assembly to the same configuration. GetSessionFactory rebuilds a missing factory on
 * demand and, after repeated failures on PostgreSQL, restarts the database server at most once per
 * process. The plugin controller at the end drives a registered static instance during start-up,
 * first-time setup and patching, and a patch creates the updates folder that the next start
 * consumes.
 */
using System.Runtime.Caching;
using Zalmevan.Common.Utils.nHibernate.ConventionModelMappers;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Impl;
using System.Reflection;
using NHibernate;
using Polly;
using NHibernate.Metadata;
using NHibernate.Persister.Entity;
using NHibernate.SqlTypes;
using NHibernate.Tool.hbm2ddl;
using NHibernate.Type;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Zalmevan.Configurations;
using System.Linq;
using NHibernate.Cfg;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.DataBase.Pgsql.Debugger;
using Zalmevan.ProductCore.Essentials.Tracking;
using NHibernate.Mapping;
using NHibernate.Tuple;
using NHibernate.Linq;
#pragma warning disable CA1416
namespace Zalmevan.ProductCore.Persistence
{
    public class PersistentManager : ZalmeVan.Essentials.Core.Persistence.NHibernateORM.Abstract.INHibernatePersistentManager
    {
        /// <summary>
        /// Stays null until Initialize builds it, and lookups such as GetClassForTableName read it
        /// directly, so they need Initialize to have run first.
        /// </summary>
        public CustomConfiguration configuration = null;

        /// <summary>
        /// Counts failed on-demand rebuilds in GetSessionFactory. It is static and only ever
        /// incremented in this class, so it spans all instances for the life of the process. It
        /// also decides which failures InitializeSessionFactory logs.
        /// </summary>
        private static int sessionFactoryErrorCount;
        private ISessionFactory sessionFactory;
        /// <summary>
        /// Failure count at which GetSessionFactory restarts PostgreSQL; this value and the one
        /// below it are also counts at which failures are logged.
        /// </summary>
        private static int sessionFactoryReinitializeStep = 5;
        /// <summary>
        /// Process-wide instance set through RegisterPersistentManager; the plugin controller calls
        /// through it, so it must be registered before OnApplicationStart runs.
        /// </summary>
        public static ZalmeVan.Essentials.Core.Persistence.NHibernateORM.Abstract.INHibernatePersistentManager NHibernatePersistentManager { get; set; }

        public static bool updateSchemaIsOnError = false;

        /// <summary>
        /// Set when the last UpdateSchema call failed; Initialize and Update then keep the updates
        /// folder, so the schema update runs again on the next start.
        /// </summary>
        private bool lastSchemaUpdateFailed;

        /// <summary>
        /// True only when a configuration exists and a factory has been built and not closed; a
        /// null factory makes the comparison false rather than throwing.
        /// </summary>
        public bool IsActive =>
            configuration != null && sessionFactory?.IsClosed == false;

        public static void RegisterPersistentManager(ZalmeVan.Essentials.Core.Persistence.NHibernateORM.Abstract.INHibernatePersistentManager nHibernatePersistentManager)
        {
            NHibernatePersistentManager = nHibernatePersistentManager;
        }

        private static int connectionTimeout = 300;

        /// <summary>
        /// Names of persistent models waiting to be added. While it holds any and a factory already
        /// exists, the retry path in InitializeSessionFactory extends the current factory instead
        /// of building a new one.
        /// </summary>
        private RecentUpdateQueue<string> latestUpdateablePersistentModel = new RecentUpdateQueue<string>();

        public RecentUpdateQueue<string> LatestUpdateablePersistentModel
        {
            get
            {
                return latestUpdateablePersistentModel;
            }
        }
        /// <summary>
        /// Single-slot lock around InitializeSessionFactory, so two threads never build or swap the
        /// factory at once; it is not re-entrant, so code inside that method must not call back
        /// into it.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        public string GetTableNameFromClassMappings(Type type)
        {
            try
            {
                // The comparison is against the mapped class; any failure
                // is treated as not found and returns null.
                IEnumerable<PersistentClass> persistentClass = configuration.ClassMappings.Where(x => x.MappedClass == type);

                if (persistentClass.Any())
                {
                    return persistentClass.FirstOrDefault().Table.Name;
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public string GetClassForTableName(string tableName)
        {
            foreach (var mapping in configuration.ClassMappings)
            {
                // Matching ignores case and the first mapping that matches wins; the result is the
                // mapped class's full type name, or null when nothing matches.
                if (mapping.Table.Name.Equals(tableName, StringComparison.OrdinalIgnoreCase))
                {
                    return mapping.MappedClass.FullName;
                }
                // PostgreSQL truncates identifiers to 63 bytes, so a mapped name of, say, 70 ASCII
                // characters exists in the database as its first 63; comparing that prefix lets a
                // name read back from the database still find its class.
                if (mapping.Table.Name.Length > 63 && mapping.Table.Name[..63].Equals(tableName, StringComparison.OrdinalIgnoreCase))
                {
                    return mapping.MappedClass.FullName;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds one more assembly to the live configuration using the same naming conventions as
        /// CreateConfiguration. By default it then refreshes the factory through the retry path and
        /// runs a pending schema update exactly as Initialize does. Any exception is logged and
        /// swallowed, so callers cannot tell whether the assembly was mapped.
        /// </summary>
        public void Update(Assembly assembly, Boolean isSessionFactoryIntialize = true)
        {
            try
            {
                var u = DotNetUtil.GetAssemblyName(assembly);
                // Fallback table prefix for types whose namespace does not name a part; see
                // PartPrefix.
                var assemblyPrefix = ParseUtil.SubstringAfterMatchingLastCharacter(u, '.');
                Log.Info("Configuring Persistence for > " + assemblyPrefix);
                var mapper = new ModelMapper();
                // Each mapped property gets a column named by GetColumnNameFormat, and is then
                // handed to the shared DateTime convention helper.
                mapper.BeforeMapProperty += delegate(IModelInspector insp, PropertyPath prop, IPropertyMapper map)
                {
                    map.Column(GetColumnNameFormat(prop));
                    DateTimeWithNoMsConventionModelMapper.MapDateTimeWithNoMs(map, prop);
                };
                // Classes and joined subclasses get their own table, prefixed by the part taken
                // from their namespace; id bags take their table name from the owning property.
                mapper.BeforeMapClass += delegate(IModelInspector insp, Type type, IClassAttributesMapper map)
                {
                    map.Table(GetTableNameFormat(PartPrefix(type, assemblyPrefix), type));
                };
                mapper.BeforeMapJoinedSubclass += delegate(IModelInspector insp, Type type, IJoinedSubclassAttributesMapper map)
                {
                    map.Table(GetTableNameFormat(PartPrefix(type, assemblyPrefix), type));
                };
                mapper.BeforeMapIdBag += delegate(IModelInspector insp, PropertyPath prop, IIdBagPropertiesMapper map)
                {
                    map.Table(GetColumnNameFormat(prop));
                };
                mapper.AddMappings(assembly.GetExportedTypes());
                var mapping = mapper.CompileMappingForAllExplicitlyAddedEntities();
                // Auto-import lets HQL queries name these classes by their unqualified names.
                mapping.autoimport = true;
                configuration.AddMapping(mapping);
                // With false, the factory is left as it is; the schema check below still runs.
                if (isSessionFactoryIntialize)
                    InitializeSessionFactory(true);
                var updateSchemaFolder = Plugin.Persistence.configDirectory + "\\" + "updates";
                Log.Info("Verifying Updates folder('{0}') for Schema update".FormatWith(updateSchemaFolder));
                // When the database is flagged as failing, the update is skipped and the folder
                // stays for a later attempt.
                if (Directory.Exists(updateSchemaFolder) && !DBService.isOnError)
                {
                    UpdateSchema();
                    if (!lastSchemaUpdateFailed)
                        Directory.Delete(updateSchemaFolder, true);
                }
                else
                {
                    Log.Info("Skipping Schema Update as folder {0} not exists".FormatWith(updateSchemaFolder));
                }
            }
            catch (System.Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Consulted only for the assembly named dynamicclasses: exported types whose simple name
        /// is listed are left out of that assembly's mapping.
        /// </summary>
        public static List<string> excludedList = new List<string> { 
        };


        /// <summary>
        /// Builds a fresh configuration on each call without touching the instance field.
        /// Initialize stores the result, while the assemblies-based UpdateSchema overload uses it
        /// only for that one run.
        /// </summary>
        public Configuration CreateConfiguration(List<Assembly> assemblies)
        {
            var configuration = new CustomConfiguration();

            // Both NHibernate caches are switched off, so every read goes to the database.
            configuration.SetProperty("cache.use_second_level_cache", "false");
            configuration.SetProperty("cache.use_query_cache", "false");

            // A positive dbConnectionTimeout replaces the default of 300, and zero or negative is
            // logged and ignored. Because the field is static, an override stays in force for
            // later calls and is what GetConnectionTimeout reports.
            if (AppConfig.HasConfig("dbConnectionTimeout"))
            {
                var configTimeOut = AppConfig.ReadConfig<int>("dbConnectionTimeout");
                if(configTimeOut > 0)
                {
                    connectionTimeout = configTimeOut;
                    Log.Info($"WARNING: dbConnectionTimeout has been overridden from configuration. {connectionTimeout}");
                }
                else
                {
                    Log.Error($"Invalid dbConnectionTimeout value ({configTimeOut}) found in app config");
                }
            }

            // Only PostgreSQL and Azure SQL get database integration; for any other database type
            // the configuration receives mappings but no connection settings.
            if (DbConfig.currentDbType == DbType.pgSql)
            {
                Log.Info("Persistence over PgSql");

                configuration.DataBaseIntegration(configProperties =>
                {
                    // The timeout is passed as the Npgsql command timeout in seconds; infinity
                    // date conversion is turned off (PgsqlManager) so infinite timestamps are
                    // not mapped to DateTime.MinValue or MaxValue.
                    configProperties.ConnectionString = string.Format("server=localhost;port={0};database={1};user id={2};password={3};command timeout={4};application name={5};include error detail={6}", PgsqlManager.dbPort, PgsqlManager.dbName, PgsqlManager.dbUserName, PgsqlManager.dbP, connectionTimeout, InstallationConfig.productName, "true");
                    configProperties.Driver<NHibernate.Driver.NpgsqlDriver>();
                    configProperties.Dialect<MyPostgreSQL82Dialect>();
                    // AutoCommentSql makes NHibernate prefix the SQL it generates with a comment
                    // naming its origin.
                    configProperties.AutoCommentSql = true;
                });
            }
            else if (DbConfig.currentDbType == DbType.azureSql)
            {
                Log.Info("Persistence over AzureSql");
                // The configurable timeout is not used here; this connection string carries its
                // own fixed 30-second connection timeout.
                String connectionString =
                    $"Server=tcp:{Zalmevan.ProductCore.DataBase.AzureSql.AzureSqlManager.dbServer},{Zalmevan.ProductCore.DataBase.AzureSql.AzureSqlManager.dbPort};Database={Zalmevan.ProductCore.DataBase.AzureSql.AzureSqlManager.dbName};User ID={Zalmevan.ProductCore.DataBase.AzureSql.AzureSqlManager.dbUserName};Password={Zalmevan.ProductCore.DataBase.AzureSql.AzureSqlManager.dbPassword};Trusted_Connection=False;Encrypt=True;Connection Timeout=30;";
                configuration.DataBaseIntegration(configProperties =>
                {
                    configProperties.ConnectionString = connectionString;
                    configProperties.Driver<NHibernate.Driver.SqlClientDriver>();
                    configProperties.Dialect<NHibernate.Dialect.MsSqlAzure2008Dialect>();
                    configProperties.AutoCommentSql = true;
                });
            }

            // Each assembly gets its own ModelMapper and compiled mapping, with the same
            // conventions as Update.
            foreach (var assembly in assemblies)
            {

                var u = DotNetUtil.GetAssemblyName(assembly);
                var assemblyPrefix = ParseUtil.SubstringAfterMatchingLastCharacter(u, '.');
                Log.Info("Configuring Persistence for > " + assemblyPrefix);
                var mapper = new ModelMapper();
                mapper.BeforeMapProperty += delegate(IModelInspector insp, PropertyPath prop, IPropertyMapper map)
                {
                    map.Column(GetColumnNameFormat(prop));
                    DateTimeWithNoMsConventionModelMapper.MapDateTimeWithNoMs(map, prop);
                };
                mapper.BeforeMapClass += delegate(IModelInspector insp, Type type, IClassAttributesMapper map)
                {
                    map.Table(GetTableNameFormat(PartPrefix(type, assemblyPrefix), type));
                };
                mapper.BeforeMapJoinedSubclass += delegate(IModelInspector insp, Type type, IJoinedSubclassAttributesMapper map)
                {
                    map.Table(GetTableNameFormat(PartPrefix(type, assemblyPrefix), type));
                };
                mapper.BeforeMapIdBag += delegate(IModelInspector insp, PropertyPath prop, IIdBagPropertiesMapper map)
                {
                    map.Table(GetColumnNameFormat(prop));
                };
                if (assembly.GetName().Name == "dynamicclasses")
                { 
                    mapper.AddMappings(assembly.GetExportedTypes().Where(t => !excludedList.Contains(t.Name)));
                }
                else
                {
                    mapper.AddMappings(assembly.GetExportedTypes());
                }
                // Compiling and adding the mapping is wrapped in ExceptionUtil.Try separately for
                // each assembly.
                ExceptionUtil.Try(() =>
                {
                    configuration.AddMapping(mapper.CompileMappingForAllExplicitlyAddedEntities());
                });
            }
            return configuration;
        }

        /// <summary>
        /// Start-up entry point. The configuration must exist before the factory is built, and the
        /// factory is built before the schema update, so a failed first build sets
        /// DBService.isOnError and suppresses the update. Exceptions are logged and swallowed, so a
        /// failed start leaves configuration or factory null, and later GetSessionFactory calls
        /// decide what happens.
        /// </summary>
        public void Initialize(List<Assembly> assemblies)
        {
            try
            {
                // The cast holds because CreateConfiguration always returns a CustomConfiguration.
                configuration = (CustomConfiguration)CreateConfiguration(assemblies);
                InitializeSessionFactory(true);

                var updateSchemaFolder = Plugin.Persistence.configDirectory + "\\" + "updates";
                Log.Info("Verifying Updates folder('{0}') for Schema update".FormatWith(updateSchemaFolder));
                if (Directory.Exists(updateSchemaFolder) && !DBService.isOnError)
                {
                    UpdateSchema();
                    // A skip file in UpdateSchema counts as success, and so do errors the updater
                    // collects without throwing; in both cases the folder is removed.
                    if (!lastSchemaUpdateFailed)
                        Directory.Delete(updateSchemaFolder, true);
                }
                else
                {
                    Log.Info("Skipping Schema Update as folder {0} not exists".FormatWith(updateSchemaFolder));
                }
            }
            catch (System.Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Reports the timeout in effect: 300 unless CreateConfiguration applied a positive
        /// override.
        /// </summary>
        public Int32 GetConnectionTimeout()
        {
            return connectionTimeout;
        }

        /// <summary>
        /// With retry set, the build runs under the PostgreSQL start-up retry policy and may extend
        /// the current factory; without it, a new factory is built directly and the old one is not
        /// disposed. Failures are swallowed and the field keeps its previous value, which is how
        /// GetSessionFactory detects a failed build from null.
        /// </summary>
        public void InitializeSessionFactory(bool retry = false)
        {       
            semaphore.Wait();
            try
            {
                if (retry)
                {
                    sessionFactory = PgsqlError.pgServerStartupRetryPolicy.Execute(() =>
                    {
                        ISessionFactory sessionFactory;
                        // Extending needs an existing factory, so with no factory yet a full build
                        // is done instead.
                        if (latestUpdateablePersistentModel.Count > 0 && this.sessionFactory != null)
                        {
                            Log.Info("Session Factory Updation Called");
                            sessionFactory = configuration.AddPersistentClassesIntoSessionFactory(this.sessionFactory, latestUpdateablePersistentModel);
                        }
                        else
                        {
                            sessionFactory = configuration.BuildSessionFactory();
                            DBService.isOnError = false;
                            Log.Info("SessionFactory is initialized successfully");
                            Tracker.UpdateAppEvent("PersistenceManager", "InitializeSessionFactory - Success");
                            // The old factory is disposed only after its replacement has been
                            // built, so a failed build leaves the current one in place.
                            this.sessionFactory?.Dispose();
                        }
                        return sessionFactory;
                    });
                }
                else
                {
                    sessionFactory = configuration.BuildSessionFactory();
                    DBService.isOnError = false;
                }
            }
            catch (Exception ex)
            {
                // Logs and flags only at counts 0, 4 and 5. Traced with GetSessionFactory, the
                // first failure (count 0) is logged and the next three (1 to 3) are quiet. The
                // fifth (count 4) is logged, bumps the count to 5 and triggers the restart, and
                // the retry after it (count 5) is logged too; later failures stay quiet.
                if (sessionFactoryErrorCount.EqualsAnyOf(new[] { 0, sessionFactoryReinitializeStep, sessionFactoryReinitializeStep - 1 }))
                {
                    Log.Exception(ex, " ");
                    DBService.isOnError = true;

                    Tracker.UpdateAppEvent("PersistenceManager", "InitializeSessionFactory - Error - " + ex.Message);
                    // The PostgreSQL auto-debugger sees the exception only on those same logged
                    // failures.
                    AutoDebugger.pgsqlConnection(ex);
                }
            }
            finally
            {
                semaphore.Release();
            }
            
        }

        /// <summary>
        /// Returns the current factory, building one on demand when it is missing; returns null
        /// when there is no configuration yet or the rebuild fails.
        /// </summary>
        public ISessionFactory GetSessionFactory()
        {
            if (sessionFactory is null && configuration is null)
            {
                Log.Info("Configuration is null. Cannot initialize SessionFactory.");
                return null;
            }

            if (sessionFactory is null)
            {
                // Built without retry, so the caller waits for a single attempt rather than the
                // start-up retry policy.
                InitializeSessionFactory();
                if (sessionFactory is not null)
                {
                    Log.Info("REINITALIZED SESSION FACTORY SUCCESSFULLY");
                    Tracker.UpdateAppEvent("PersistenceManager", "GetSessionFactory - Success");
                }
                else
                {
                    sessionFactoryErrorCount++;
                    
                    // Only the fifth failure on PostgreSQL restarts the server and retries once
                    // through recursion. The retry's own failure raises the count to 6, so the
                    // recursion stops and no further restart happens in this process.
                    if (sessionFactoryErrorCount == sessionFactoryReinitializeStep && DbConfig.currentDbType == DbType.pgSql)
                    {
                        Tracker.UpdateAppEvent("PersistenceManager", "GetSessionFactory - TroubleShoot");
                        Log.Info("Troubleshooting SessionFactor initialization error...");

                        PgsqlManager.Stop(true, "fast");
                        PgsqlManager.Start(true, false);
                        return GetSessionFactory();
                    }

                    // Any failure other than the restarting one marks the database as failing,
                    // which makes Initialize and Update skip schema updates.
                    DBService.isOnError = true;
                    Log.Info($"SessionFactory Reinitialize Failed : {sessionFactoryErrorCount}");
                }
            }
            return sessionFactory;
        }

        /// <summary>
        /// The parts (ProductCore, Office365, ActiveDirectory, ...) are built into one library here, so the
        /// part that each table's prefix names is read from the type's namespace ("Zalmevan.Office365...").
        /// </summary>
        private static string PartPrefix(Type type, string assemblyPrefix)
        {
            // Null namespaces, single-segment namespaces and those whose first segment differs
            // from the literal all fall back to assemblyPrefix; for example, a namespace
            // "Zalmevan.Reports.Model" yields "Reports".
            var names = type.Namespace?.Split('.');
            return names != null && names.Length > 1 && names[0] == "Zalmevan" ? names[1] : assemblyPrefix;
        }

        /// <summary>
        /// The table name is the prefix, an underscore, then the type name passed through
        /// StringUtil's camel-case converter; a prefix "Reports" and a converted name
        /// "daily_summary" give "Reports_daily_summary". The prefix is used as given, so its case
        /// carries into the table name.
        /// </summary>
        public string GetTableNameFormat(string assemblyPrefix, Type type)
        {
            var entityName = StringUtil.CamelCaseToUnderscroreCase(type.Name);
            var output = assemblyPrefix + "_" + entityName;
            return output;
        }


        /// <summary>
        /// Only the property's own member name is used, so the owning class does not appear in
        /// column names or in id-bag table names.
        /// </summary>
        public string GetColumnNameFormat(PropertyPath propertyPath)
        {
            return StringUtil.CamelCaseToUnderscroreCase(propertyPath.LocalMember.Name);
        }

        /// <summary>
        /// Runs NHibernate's SchemaExport to print the DDL and execute it against the database, not
        /// just drop, so existing mapped tables are dropped and created again. Errors are logged
        /// and swallowed, and in that case the init file is not written.
        /// </summary>
        public void CreateTables()
        {
            try
            {
                Log.Info("Creating Persistent Tables...");
                new SchemaExport(configuration).Execute(true, true, false);
                Log.Info("Created Persistent Tables...");
                Plugin.Persistence.CreateInitFile();
            }
            catch (System.Exception e)
            {
                Log.Exception(e);
            }
        }



        /// <summary>
        /// Runs the update against the configuration already held by the instance.
        /// </summary>
        public void UpdateSchema()
        {
            UpdateSchema(null, configuration);

        }

        /// <summary>
        /// Skipped entirely when the skip file exists in the Essentials config directory; otherwise
        /// it uses the given configuration or builds a fresh one from the assemblies. Only a thrown
        /// exception sets lastSchemaUpdateFailed, while errors collected by the updater are logged
        /// one by one and end with a warning but still count as success.
        /// </summary>
        public void UpdateSchema(List<Assembly> assemblies, Configuration configurationFromParam = null)
        {
            try
            {
                // Cleared first, so an early return for the skip file also reports success.
                lastSchemaUpdateFailed = false;
                string skipDbUpdateFile = Plugin.Essentials.configDirectory + "/skip_schema_update.txt";
                if (File.Exists(skipDbUpdateFile))
                {
                    Log.Info("QuickBuild: Skipping...");
                    return;
                }
                Configuration configuration1;

                if (configurationFromParam != null)
                {
                    configuration1 = configurationFromParam;
                }
                else
                {
                    configuration1 = CreateConfiguration(assemblies);
                }

                Log.Info("Updating Persistent Tables Schema...");
                Log.SchemaUpdateInfo($"Updating Persistent Tables Schema for {configuration1.ClassMappings.Count} Mappers");

                var updater = new Zalmevan.ProductCore.Persistence.UpdateSchema.SchemaUpdateWithMultiConnection(configuration1, 5);
                // Errors the updater meets are read back afterwards from its Exceptions
                // collection, not thrown from here.
                updater.Execute(true, true);

                if (updater.Exceptions.Any())
                {
                    foreach (var exception in updater.Exceptions)
                    {
                        Log.SchemaUpdateError("Schema Update Error", exception);
                    }
                    Log.Warn("Schema Updated with Errors");
                }
                else
                {
                    Log.Info("Updated Persistent Tables Schema...");
                }
            }
            catch (System.Exception e)
            {
                lastSchemaUpdateFailed = true;
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Returns the identifier property name, or for a composite identifier the names of its
        /// component properties. It returns null when the type is unmapped, when the factory is
        /// unavailable or on any other error, each case logged.
        /// </summary>
        public String[] GetIdProperties(Type type)
        {
            try
            {
                var persister = (AbstractEntityPersister)GetSessionFactory().GetClassMetadata(type);
                if (persister != null)
                {
                    if (persister.EntityMetamodel.IdentifierProperty.Name != null)
                        return new[] { persister.EntityMetamodel.IdentifierProperty.Name };
                    // An unnamed identifier property means a composite id, whose type is a
                    // ComponentType listing its parts.
                    var names = ((ComponentType)persister.EntityMetamodel.IdentifierProperty.Type).PropertyNames;
                    return names;
                }
                else
                {
                    Log.Error("type:" + type.FullName + " respective class file was not included in our any of the assembly list");
                    return null;
                }
            }
            catch (System.Exception e)
            {
                Log.Exception(e, "type:" + type.FullName);
                return null;
            }
        }

        /// <summary>
        /// Unlike GetIdProperties there is no catch here, so a missing factory reaches the caller
        /// as an exception; an unmapped type is logged and returns null. NHibernate's PropertyNames
        /// leaves out the identifier.
        /// </summary>
        public String[] GetProperties(Type type)
        {
            var persister = GetSessionFactory().GetClassMetadata(type);
            if (persister != null)
            {
                return persister.PropertyNames;
            }
            else
            {
                Log.Error("Type:" + type.FullName + " repective class file was not included in our any of the assembly list");
                return null;
            }
        }

        /// <summary>
        /// Prefers the runtime persister's table name and falls back to the configuration mappings
        /// for types the factory does not know, which may still give null.
        /// </summary>
        public String GetTableName(Type type)
        {
            var persister = (AbstractEntityPersister)GetSessionFactory().GetClassMetadata(type);
            if (persister == null) return GetTableNameFromClassMappings(type);
            else return persister.TableName;
        }




        /// <summary>
        /// Expects a built factory and a mapped type, since the persister is used directly.
        /// </summary>
        public NHibernate.Type.IType GetPropertyType(Type type, String propertyName)
        {
            var persister = (AbstractEntityPersister)GetSessionFactory().GetClassMetadata(type);
            return persister.GetPropertyType(propertyName);
        }

        /// <summary>
        /// Gives the SQL type of the property's first column only, so a multi-column property
        /// reports just that one. An unmapped type, unknown property or missing factory is logged
        /// and returns null.
        /// </summary>
        public SqlType GetSqlTypeForProperty(Type type, String propertyName)
        {
            try
            {
                var persister = (AbstractEntityPersister)GetSessionFactory().GetClassMetadata(type);
                var sqlType = persister.ToType(propertyName).SqlTypes(configuration.BuildMapping())[0];
                return sqlType;
            }
            catch (System.Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        /// <summary>
        /// PostgreSQL only: finds the sequence behind a serial column with pg_get_serial_sequence,
        /// then reads its last_value. The column name is lower-cased to match PostgreSQL's folding
        /// of unquoted identifiers. Any failure returns -1, including a column with no sequence,
        /// where the lookup yields null and ToString throws, and a value beyond int range, which
        /// int.Parse rejects.
        /// </summary>
        public int GetLatestSequenceValue(Type type, String columnName)
        {
            try
            {
                using (var session = DBService.GetSession(false))
                {
                    var sql = "select pg_get_serial_sequence(:tableName, :columnName)";
                    string sequenceName = session.CreateSQLQuery(sql)
                        .SetParameter("tableName", GetTableName(type), NHibernateUtil.String)
                        .SetParameter("columnName", columnName.ToLower(), NHibernateUtil.String)
                        .UniqueResult().ToString();
                    sql = "SELECT last_value  from " + sequenceName;
                    // The variable is reused here to hold the value text, not a sequence name.
                    sequenceName = session.CreateSQLQuery(sql).UniqueResult().ToString();
                    var numValue = int.Parse(sequenceName);
                    return numValue;
                }
            }
            catch (System.Exception e)
            {
                Log.Exception(e);
                return -1;
            }
        }




        /// <summary>
        /// Returns the held configuration, which is null before Initialize.
        /// </summary>
        public Configuration GetConfiguration()
        {
            return configuration;
        }
    }


    /// <summary>
    /// Plugin lifecycle hooks for persistence; all work goes through the registered static
    /// PersistentManager instance.
    /// </summary>
    public class PersistentPluginStateController : PluginStateController
    {
        /// <summary>
        /// Initialize swallows its own errors, so the steps below always run. GetSessionFactory
        /// here triggers the on-demand rebuild if the start-up build failed, and its result sets
        /// the database error flag that the final log line reports.
        /// </summary>
        public override void OnApplicationStart()
        {
            Log.Info("Started");
            UpdateLoadProgress("Initializing Data Analytics Engine...");
            Zalmevan.ProductCore.AutomatedDataCollection.LocalUtil.StartUpInit();

            PersistentManager.NHibernatePersistentManager.Initialize(PluginManager.LoadedAssemblies);
            try
            {
                // In dev mode the full schema update runs on every start, whether or not the
                // updates folder exists.
                if (AppConfig.IsDevMode) PersistentManager.NHibernatePersistentManager.UpdateSchema();
                DBService.isOnError = PersistentManager.NHibernatePersistentManager.GetSessionFactory() == null;

                if (AppConfig.HasConfig("tenantRegionSubScope"))
                {
                    var scope = AppConfig.ReadConfig<string>("tenantRegionSubScope");
                    // The sub-scope is upper-cased before the Azure environment settings are
                    // loaded; it is read again for the log line.
                    AzureAppSettings.LoadAzureEnvironmentSettings(scope.ToUpperInvariant());
                    Log.Info("Loading Endpoints for " + AppConfig.ReadConfig<string>("tenantRegionSubScope") + " sub scope");
                }
            }
            catch (System.Exception e)
            {
                Log.Exception(e);
            }
            finally 
            {
                Log.Info("DatabaseService Status : {0}".FormatWith(DBService.isOnError));
            }
        }

        public override void AfterApplicationStart()
        {

        }


        public override void PostApplicationStart()
        {
            
        }

        /// <summary>
        /// Runs the normal start first, since CreateTables needs the configuration built by
        /// Initialize.
        /// </summary>
        public override void OnFirstTimeSetup()
        {
            OnApplicationStart();
            UpdateLoadProgress("Creating Data Classifiers...");
            PersistentManager.NHibernatePersistentManager.CreateTables();
        }

        public override void DailyMaintenance()
        {

        }

        public override void DailyMorningJob()
        {

        }

        /// <summary>
        /// Only creates the updates folder; the next Initialize or Update sees it and runs the
        /// schema update, removing the folder on success.
        /// </summary>
        public override void OnPatch(string oldVersion, string currentVersion)
        {
            var updateSchemaFolder = Plugin.Persistence.configDirectory + "\\" + "updates";
            Directory.CreateDirectory(updateSchemaFolder);            
        }

        /// <summary>
        /// This plugin keeps no background jobs: HasRunningJob is always false and the pause and
        /// resume hooks do nothing.
        /// </summary>
        public override bool HasRunningJob()
        {
            return false;
        }

        public override void PauseJobs(string reason = "")
        {

        }

        public override void ResumeJobs()
        {

        }

        public override void OnLicenseExpiry(bool isTrial = true)
        {

        }

        public override void OnActivateLicense(bool isRenewal = false)
        {

        }
    }
}
