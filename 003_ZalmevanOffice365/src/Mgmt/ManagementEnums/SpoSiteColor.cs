/*
 * Names the 32 site color palettes as a plain enum whose members take implicit integer values.
 */
namespace Zalmevan.Office365.Mgmt.ManagementEnums
{
    /// <summary>
    /// Represents the SPO site color palettes.
    /// </summary>
    public enum SpoSiteColor
    {
        /// <summary>
        /// With no explicit values, each member's number is its palette number minus one, so
        /// Palette001 is 0 and Palette032 is 31; inserting a member shifts every later value.
        /// </summary>
        Palette001,
        Palette002,
        Palette003,
        Palette004,
        Palette005,
        Palette006,
        Palette007,
        Palette008,
        Palette009,
        Palette010,
        Palette011,
        Palette012,
        Palette013,
        Palette014,
        Palette015,
        Palette016,
        Palette017,
        Palette018,
        Palette019,
        Palette020,
        Palette021,
        Palette022,
        Palette023,
        Palette024,
        Palette025,
        Palette026,
        Palette027,
        Palette028,
        Palette029,
        Palette030,
        Palette031,
        Palette032,

    }
}
