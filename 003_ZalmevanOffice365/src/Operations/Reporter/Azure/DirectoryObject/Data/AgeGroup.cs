/*
 * Age groups: None 0 is the default, then Minor, NotAdult and Adult.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum AgeGroup
    {
        None,
        Minor,
        NotAdult,
        Adult
    }
}
