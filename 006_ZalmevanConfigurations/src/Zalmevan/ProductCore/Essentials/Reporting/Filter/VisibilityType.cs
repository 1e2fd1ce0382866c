/*
 * Declares three visibility values, Open, Public and Private, numbered 0 to 2.
 */
using System.Data.SqlTypes;

namespace Zalmevan.ProductCore.Essentials.Reporting.Filter
{
    public enum VisibilityType { Open, Public, Private }
}
