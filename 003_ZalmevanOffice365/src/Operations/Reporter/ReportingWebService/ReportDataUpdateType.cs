/*
 * Two enums with explicit numbers, so reordering members keeps stored values.
 */
namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService
{
    public enum ReportDataUpdateType
    {
        ClearAndDump = 0,
        BlindDump = 1,
        PerioidicAddition = 2,
        MergeAndDump = 3
    }

    /// <summary>
    /// Categories run from 0 to 8; Office365 0 is the default.
    /// </summary>
    public enum RwsCategory
    {
        Office365 = 0,
        Exchange = 1,
        Lync = 2,
        SPO = 3,
        OneDrive = 4,
        Yammer = 5,
        Teams = 6,
        Skype = 7,
        EmailATP = 8
    }
}
