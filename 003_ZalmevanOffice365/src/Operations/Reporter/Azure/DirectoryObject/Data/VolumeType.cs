/*
 * Volume kinds are numbered 1 to 4; the default 0 has no name.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum VolumeType
    {
        operatingSystemVolume = 1,
        fixedDataVolume,
        removableDataVolume,
        unknownFutureValue
    }
}
