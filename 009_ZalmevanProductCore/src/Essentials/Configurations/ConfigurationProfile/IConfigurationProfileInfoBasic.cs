namespace Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile
{
    /// <summary>
    /// Minimal profile identity: id, type, version and name.
    /// </summary>
    public interface IConfigurationProfileInfoBasic
    {
        int profileId { set; get; }

        /// <summary>
        /// Held as an int; values are expected to match ConfigurationProfileType.
        /// </summary>
        int profileType { set; get; }

        int version { set; get; }

        string name { set; get; }

        object Insert(object delegationItem);
    }
}
