/*
 * Explicit values 0 to 7; compliant is 2 here, whereas in ComplianceState it is 1.
 */
namespace Zalmevan.Office365.Intune.Data
{
    public enum ComplianceStatus
    {
        unknown = 0,
        notApplicable = 1,
        compliant = 2,
        remediated = 3,
        nonCompliant = 4,
        error = 5,
        conflict = 6,
        notAssigned = 7
    }
}
