/*
 * Compiles generated C# source into assemblies at runtime with Roslyn, loads each one into an
 * unloadable load context, and registers the persistent model classes it contains. Compile and
 * CompileAll share one static reference list and the same Release options. After a successful
 * emit, both call PopulatePersistentModelToCache, which records each mapped model type in
 * ReportConfigCache and queues it for NHibernate mapping. Compile then also replaces earlier
 * versions of the same class in the plugin assembly list and can update mappings and the database
 * schema. GetBaseClassType resolves a class name to a Type from the cache, loaded plugins or the
 * app domain.
 */
#nullable enable
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using static Zalmevan.ProductCore.Entity.Monitoring.MonitoringEntityConfig;

namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    public class CompilerHelper
    {
        /// <summary>
        /// Directory of the core runtime assembly; the framework DLLs listed below are located
        /// relative to it.
        /// </summary>
        static string? assemblyPath = Path.GetDirectoryName(typeof(object).Assembly.Location);
        /// <summary>
        /// Every compilation references exactly these assemblies. Generated code can therefore use
        /// only types from them, including NHibernate, the ViewInfo assembly and the assembly
        /// holding the user details model type.
        /// </summary>
        static MetadataReference[] referenceList = new[]{
            MetadataReference.CreateFromFile(typeof(object).GetTypeInfo().Assembly.Location),
            MetadataReference.CreateFromFile(typeof(Guid).GetTypeInfo().Assembly.Location),
            MetadataReference.CreateFromFile(Path.Combine(assemblyPath,"netstandard.dll")),
            MetadataReference.CreateFromFile(Path.Combine(assemblyPath,"System.Runtime.dll")),
            MetadataReference.CreateFromFile(Path.Combine(assemblyPath,"mscorlib.dll")),
            MetadataReference.CreateFromFile(Path.Combine(assemblyPath,"System.Core.dll")),
            MetadataReference.CreateFromFile(Path.Combine(assemblyPath,"System.Private.CoreLib.dll")),
            MetadataReference.CreateFromFile(Path.Combine(assemblyPath,"System.Collections.dll")),
            MetadataReference.CreateFromFile(typeof(System.Linq.Expressions.Expression).GetTypeInfo().Assembly.Location),
            MetadataReference.CreateFromFile(typeof(string).GetTypeInfo().Assembly.Location),
            MetadataReference.CreateFromFile(typeof(NHibernate.LoggerProvider).GetTypeInfo().Assembly.Location),
            MetadataReference.CreateFromFile(typeof(ViewInfo).GetTypeInfo().Assembly.Location),
            MetadataReference.CreateFromFile(ReportConfigCache.GetPersistentModelTypeForFullName(Constants.UserDetails).Assembly.Location),
             MetadataReference.CreateFromFile(typeof(Uri).GetTypeInfo().Assembly.Location)
        };
        /// <summary>
        /// Generated code is built as a library in Release mode.
        /// </summary>
        static CSharpCompilationOptions compilationOptions =
                    new CSharpCompilationOptions(
                        outputKind: OutputKind.DynamicallyLinkedLibrary).WithOptimizationLevel(OptimizationLevel.Release);
        /// <summary>
        /// Returns at once for a null assembly. skipMapping still caches the types but keeps them
        /// out of the NHibernate update queue.
        /// </summary>
        public void PopulatePersistentModelToCache(Assembly assembly, bool skipMapping = false)
        {
            if (assembly == null) return;
            // Only non-generic exported types that implement IConformistHoldersProvider are
            // treated as mappings. The model is the base type's first generic argument, so a
            // mapping deriving from ClassMapping<Foo> yields Foo.
            foreach (var type in assembly.GetExportedTypes().Where(x => typeof(IConformistHoldersProvider).IsAssignableFrom(x) && !x.IsGenericTypeDefinition))
            {
                Type modelType = type.BaseType.GenericTypeArguments[0];

                var className = modelType.FullName;
                // When the model name is already cached, its old mapper is removed from the
                // NHibernate configuration so the new type can replace it.
                if (ReportConfigCache.persistentModelTypes.ContainsKey(className) && className != null)
                {
                    CustomConfiguration config = (CustomConfiguration)PersistentManager.NHibernatePersistentManager.GetConfiguration();
                    config.RemoveMapperFromConfiguration(className);
                }
                if (!skipMapping)
                    ((PersistentManager)PersistentManager.NHibernatePersistentManager).LatestUpdateablePersistentModel.Enqueue(className);

                ReportConfigCache.AddPersitentModelType(className, modelType);

                PersistentModelInfo.FillPeristentModelType(modelType);
            }
        }
        /// <summary>
        /// Returns the loaded assembly, or null when compilation fails. Unlike Compile, it does not
        /// touch the plugin list, mappings or schema.
        /// </summary>
        public Assembly? CompileAll(string AllSourceCode, string AssemblyName = "dynamicclasses")
        {
            Assembly dynamicAssembly = null;
            SyntaxTree syntaxTree = null;
            CSharpCompilation compilation = null;
            AssemblyLoadContext alc = null;

            try
            {
                syntaxTree = CSharpSyntaxTree.ParseText(AllSourceCode);
                // The assembly name gets a "Zalmevan." prefix, so the default name produces
                // Zalmevan.dynamicclasses.
                compilation =
CSharpCompilation.Create("Zalmevan." + AssemblyName, new[] { syntaxTree }, referenceList, compilationOptions);

                using (var ms = new MemoryStream())
                {
                    EmitResult compilationResult = compilation.Emit(ms);
                    // With dev logging on, the source is written to the exports folder whether or
                    // not the compile succeeded.
                    if (Log.IsDevEnabled)
                    {
                        string file = Constants.ADC_GeneratedFolderPath + "\\" + "allPersistentModelFromTable_" + AssemblyName+"_" + ".txt";
                        FileUtil.WriteText(file, AllSourceCode);
                    }
                    if (compilationResult.Success)
                    {
                        // The stream is rewound after Emit so that loading reads it from the
                        // start.
                        ms.Seek(0, SeekOrigin.Begin);
                        alc = new UnloadableAssemblyLoadContext();
                        dynamicAssembly = alc.LoadFromStream(ms);
                        PopulatePersistentModelToCache(dynamicAssembly);
                    }
                    else
                    {
                        foreach (Diagnostic codeIssue in compilationResult.Diagnostics)
                        {
                            // Only diagnostics with warning level 0, which Roslyn uses for errors,
                            // are logged, and dynamicAssembly stays null.
                            if (codeIssue.WarningLevel == 0)
                            {
                                Log.Error("Compilation error in Compiler Helper(all)");
                                Log.Error(codeIssue.ToString());
                            }
                        }
                    }
                }
            }
            finally
            {
                syntaxTree = null;
                compilation = null;
            }

            return dynamicAssembly;
        }

        /// <summary>
        /// Compiles one class's source. On success it caches the models and optionally updates
        /// mappings and schema, then returns the loaded assembly; on failure it logs the errors and
        /// returns null.
        /// </summary>
        public Assembly? Compile(string ClassName,
           string CurrentSourceCode, string AllSourceCode = "", bool executeUpdateSchema = true,
            bool initialization = true, bool skipMapping = false)
        {
            Assembly? dynamicAssembly = null;
            SyntaxTree? syntaxTree = null;
            CSharpCompilation? compilation = null;
            AssemblyLoadContext? alc = null;

            try
            {
                Log.Info("// start compiling \\");
                syntaxTree = CSharpSyntaxTree.ParseText(CurrentSourceCode);
                compilation =
 CSharpCompilation.Create("Zalmevan." + ClassName, new[] { syntaxTree }, referenceList, compilationOptions);

                using (var ms = new MemoryStream())
                {
                    EmitResult compilationResult = compilation.Emit(ms);
                    if(Log.IsDevEnabled)
                        FileUtil.WriteText(Constants.ADC_GeneratedFolderPath + "\\" + ClassName + ".txt", CurrentSourceCode);
                    if (compilationResult.Success)
                    {
                        ms.Seek(0, SeekOrigin.Begin);
                        alc = new UnloadableAssemblyLoadContext();
#pragma warning disable S2077
                        dynamicAssembly = alc.LoadFromStream(ms);
#pragma warning restore S2077
                        // The part of the class name before VersionBasedDpmMidPart is the master
                        // class name. A name made of a master, the mid part and a version gives
                        // the master in str[0], and a name without the mid part stays whole.
                        string[] str = ClassName.Split(new[] { ViewInfo.VersionBasedDpmMidPart }, StringSplitOptions.None);

                        // Whether the master name was already cached before this compile decides
                        // below whether older versions are pruned from the plugin list.
                        bool masterAssemblyExists = ReportConfigCache.persistentModelTypes.ContainsKey(str[0]) ? true : false;

                        // mappings and dictionary has been populated
                        PopulatePersistentModelToCache(dynamicAssembly, skipMapping);

                        var watch = new System.Diagnostics.Stopwatch();
                        watch.Start();

                        if (masterAssemblyExists)
                        {
                            var loadedAssemblies = new List<Assembly>();
                            // Keeps every loaded assembly except the master's own and those named
                            // master plus mid part, so earlier versions of this class drop out
                            // before the new assembly is added.
                            foreach (Assembly assembly in PluginManager.LoadedAssemblies)
                            {
                                var loadedAssemblyName = assembly.GetName().Name;
                                if (loadedAssemblyName != "Zalmevan." + str[0] && !loadedAssemblyName.StartsWith("Zalmevan." + str[0] + ViewInfo.VersionBasedDpmMidPart))
                                {
                                    loadedAssemblies.Add(assembly);
                                }
                            }
                            PluginManager.LoadedAssemblies = loadedAssemblies;
                        }

                        PluginManager.LoadedAssemblies.Add(dynamicAssembly);

                        // skipMapping suppresses both queueing in PopulatePersistentModelToCache
                        // and this mapping update; initialization is passed through to Update.
                        if (!skipMapping)
                            PersistentManager.NHibernatePersistentManager.Update(dynamicAssembly, initialization);

                        // The schema update covers only the newly loaded assembly.
                        if (executeUpdateSchema)
                            PersistentManager.NHibernatePersistentManager.UpdateSchema(new() { dynamicAssembly });

                        watch.Stop();
                        LocalUtil.PrintTimeSpan(watch.Elapsed);

                        Log.Info("pluginmanager.loadedassemblies @ rmc" + PluginManager.LoadedAssemblies.Count);
                    }
                    else
                    {
                        foreach (Diagnostic codeIssue in compilationResult.Diagnostics)
                        {
                            if (codeIssue.WarningLevel == 0)
                            {
                                Log.Error("Compilation error in Compiler Helper(current)");
                                Log.Error(codeIssue.ToString());
                            }
                        }
                    }
                }

            }
            finally
            {
                syntaxTree = null;
                compilation = null;
            }
            return dynamicAssembly;
        }

        public static Type? GetBaseClassType(string ClassName)
        {
            Assembly? asseNeedToLoad = null;
            Type? classType;
            // The cache is checked first. On a miss, loaded plugin assemblies are searched and the
            // first one that defines the name wins.
            if (ReportConfigCache.persistentModelTypes.ContainsKey(ClassName))
                classType = ReportConfigCache.persistentModelTypes[ClassName];
            else
            {
                asseNeedToLoad = null;

                try
                {
                    foreach (var asse in PluginManager.LoadedAssemblies)
                    {
                        var mmType = asse.GetType(ClassName);
                        if (mmType != null)
                        {
                            return mmType;
                        }
                    }

                    // Assemblies whose name contains ClassName + "__" are counted, and the one
                    // suffixed with that count is loaded. Three matches load ClassName__3, and the
                    // lookup name then becomes that assembly's name.
                    var versionDPMs = (from assembly1 in AppDomain.CurrentDomain.GetAssemblies() where assembly1.GetName().Name.Contains(ClassName + "__") select assembly1).ToList();

                    if (versionDPMs.Count != 0)
                    {
                        int count = versionDPMs.Count;
                        asseNeedToLoad = Assembly.Load(ClassName + "__" + count + ", Version=0.0.0.0, Culture=neutral, PublicKeyToken=null");
                        ClassName = asseNeedToLoad.GetName().Name;
                    }
                    else
                    {
#pragma warning disable S3885 // "Assembly.Load" should be used
                        // With no versioned assembly, the assembly named exactly after the class
                        // is loaded.
                        asseNeedToLoad = Assembly.Load(ClassName + ", Version=0.0.0.0, Culture=neutral, PublicKeyToken=null");
#pragma warning restore S3885 // "Assembly.Load" should be used
                    }
                }
                catch (Exception)
                {
                    // If loading throws, an already loaded assembly with the exact name is used.
                    // If that search throws too, the exports DLL file is tried, giving null on
                    // failure.
                    try
                    {
                        var asseList = from x in AppDomain.CurrentDomain.GetAssemblies()
                                         where x.GetName().Name.Equals(ClassName)
                                       select x;

                        if (asseList.Any())
                            asseNeedToLoad = asseList.FirstOrDefault();
                    }
                    catch(Exception)
                    {
                        asseNeedToLoad = ExceptionUtil.Try(()=> Assembly.LoadFile(Constants.DllFilePath), null);
                    }
                }

                // The type is looked up under ClassName, which in the versioned case was replaced
                // by the loaded assembly's name.
                if (asseNeedToLoad != null)
                {
                    classType = asseNeedToLoad.GetType(ClassName);
                }
                else
                    classType = null;
            }
            return classType;
        }
    }
}
