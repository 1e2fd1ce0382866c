/*
 * Reads delegation settings from one spreadsheet file in two passes: each row of the
 * DelegationControls sheet is registered for the given module and tied to the current
 * microservice, then each DependentKeys row is registered against its delegation key.
 */
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Delegation
{
    public class DelegationControlLoader
    {
        public static void Load(string configFile, ModulesEnum module)
        {
            ExcelLoader.LoadExcelSheet1<DelegationControl>(configFile, "DelegationControls", delegationConfig => {
                DelegationControl config = DelegationManager.RegisterDelegationControl(delegationConfig,module, true);

                return true;

            });

            ExcelLoader.LoadExcelSheet1<DependentKeys>(configFile, "DependentKeys", dependentKeyConfig => {

                DelegationManager.RegisterDependentKeys(dependentKeyConfig.delegationKey, dependentKeyConfig.dependentKeys);

                return true;

            });

           
        }

        
    }

    /// <summary>
    /// Row shape of the DependentKeys sheet: one delegation key and the keys that depend on it.
    /// </summary>
    public class DependentKeys
    {
        public string delegationKey { get; set; }
        public List<string> dependentKeys { get; set; }
    }
}
