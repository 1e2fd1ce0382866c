/*
 * Keeps process-wide static registries: criterion and projection transformer functions keyed by
 * type name, source mapper providers keyed by type, and a set of tenant id identifiers. The
 * register methods fill them, and intializeTranformers delegates to the two init calls.
 */
namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine
{
	public class Confugirations
	{
		internal static Dictionary<string, Func<CriterionInput, CriterionOutput>> criterionTransformerFunciton = new Dictionary<string, Func<CriterionInput, CriterionOutput>>();
		internal static Dictionary<string, Func<ProjectionInput, ProjectionOutput>> projectionTransformers = new Dictionary<string, Func<ProjectionInput, ProjectionOutput>>();
		internal static Dictionary<Type, SourceMapperProvider> sourceMapperProviders = new Dictionary<Type, SourceMapperProvider>();
		internal static HashSet<string> tenantIdGlobalIdentifiers = new HashSet<string>();

		public static void intializeTranformers()
		{
			RegisterCriteironTransformerFunctions.init();
			RegisterProjectionTransformerFunctions.init();
		}

		/**
		 *  Registering the method for transformer function
		 **/

		public static void registerCriterionTransformerFunctions(Type criterionType, Func<CriterionInput, CriterionOutput> transformerFunction)
		{
			// Keyed by the short type Name, so same-named types from different namespaces collide,
			// and Dictionary.Add throws if a name is registered twice.
			criterionTransformerFunciton.Add(criterionType.Name, transformerFunction);
		}

		/**
		 *  Registering the method for projection transformers
		 */
		public static void registerProjectionTransformerFunctions(Type projectionType, Func<ProjectionInput, ProjectionOutput> transformerFunction)
		{
			projectionTransformers.Add(projectionType.Name, transformerFunction);
		}

		public static void registerSourceMapperProvider(Type type, SourceMapperProvider sourceMapperProvider)
		{
			// The indexer replaces any provider already stored for this type instead of throwing.
			Confugirations.sourceMapperProviders[type] = sourceMapperProvider;
		}

		public static void registerTenantIdGlobalIdentifiers(string identfier)
		{
			// HashSet.Add ignores a duplicate identifier.
			Confugirations.tenantIdGlobalIdentifiers.Add(identfier);
		}
	}
}
