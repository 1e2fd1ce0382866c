/*
 * Plain holder pairing an NHibernate criterion with an AbstractSourceMapper and the isFitler flag.
 */
namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine
{
    public class CriteironInput
    {
        public AbstractSourceMapper abstractSourceMapper;
        public NHibernate.Criterion.ICriterion critierion;
        public bool isFitler;
        /// <summary>
        /// Sets nothing, so both references start null and isFitler false.
        /// </summary>
        public CriteironInput()
        {
           
        }
    }
}
