/*
 * Plain holder of an id, an integer condition code and a string value.
 */
using System;

namespace Zalmevan.Office365.PersistentObjects
{
    public class ReportRule
    {
        public int id { get; set; }

        public int condition { get; set; }

        public String value { get; set; }
    }
}
