namespace Zalmevan.Office365.Mgmt.ManagementObjects
{
    //The presence of the root facet indicates that this driveItem is the root of a drive.
    public class Root
    {
        /// <summary>
        /// Facet presence, not this string's value, marks a drive root.
        /// </summary>
        public virtual string root { get; set; }
    }
}
