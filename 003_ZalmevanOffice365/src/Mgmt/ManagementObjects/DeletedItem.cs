/*
 * Holds one deleted item as a plain record whose lower-case property names serialize exactly as
 * written.
 */
using System;

namespace Zalmevan.Office365.Mgmt.ManagementObjects
{
    public class DeletedItem
    {
        public string id { get; set; }

        public string name { get; set; }

        public int size { get; set; }

        public DateTime deletedDateTime { get; set; }

        public string deletedFromLocation { get; set; }

        public string title { get; set; }
    }
}
