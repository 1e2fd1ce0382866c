using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.CommonSettings.Impl
{
    /// <summary>
    /// Mapping between a mapped type and a destination type, with the computed name-to-name
    /// mapping.
    /// </summary>
    public interface IObjectMapping
    {
        Dictionary<string,string> GetComputedMapping();

        Type GetDestinationType();

        Type GetMappedType();

    }
}
