/*
 * Holds one original string value alongside the value it is transformed into.
 */
namespace Zalmevan.ActiveDirectory.Operations.Activity.Helper
{
    public class AdTransformedValueXlsLoadVariables
    {
        public string? OriginalValue { get; set; }
        public string? TransformedValue { get; set; }
    }
}
