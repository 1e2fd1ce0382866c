namespace Zalmevan.Office365.Mgmt.ManagementObjects
{
    //A file resource is provided in an item resource if the item is a file. 
    //The presence of a file facet indicates that a driveItem is a file.
    public class File
    {
        /// <summary>
        /// Lower-case to match the service's mimeType key.
        /// </summary>
        public string mimeType { get; set; }
    }
}
