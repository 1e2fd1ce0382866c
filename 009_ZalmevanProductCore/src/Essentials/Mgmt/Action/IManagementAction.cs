using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Action
{
    /// <summary>
    /// Action that can be started with parameters, then paused, resumed or reverted.
    /// </summary>
    public interface IManagementAction
    {
        ActionExecutionResponse Start(Dictionary<string, dynamic> paramInfo);

        void Pause();

        void Resume();

        void Revert();
    }
}
