/*
 * Grant control combinators; And and Or follow the two verbose forms as 3 and 4.
 */
namespace Zalmevan.Office365.Azure.Msol.Data
{
    public enum  GrantControlsOperator
    {
        RequireAllTheAccessControls = 1,
        RequireOneOfTheAccessControls = 2,
        And = 3,
        Or = 4,
    }
}
