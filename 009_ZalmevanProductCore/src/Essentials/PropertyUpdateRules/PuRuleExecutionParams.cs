
/*
 * Holds the audit row JSON together with its source model identifier, data source, module and
 * submodule strings.
 */
namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    public class PuRuleExecutionParams
    {
        public string auditRowJson { get; set; }
        public string sourceDataModelIdentifier { get; set; }
        public string dataSource { get; set; }
        public string moduleName { get; set; }
        public string subModule { get; set; }
    }
}
