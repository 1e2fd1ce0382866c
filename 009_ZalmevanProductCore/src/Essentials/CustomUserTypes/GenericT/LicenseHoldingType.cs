/*
 * An empty marker implementing IBitArrayDynamic, used as the type argument of BitArrayDynamic<>.
 */
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using NpgsqlTypes;

namespace Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;

public class LicenseHoldingType : IBitArrayDynamic
{
}
