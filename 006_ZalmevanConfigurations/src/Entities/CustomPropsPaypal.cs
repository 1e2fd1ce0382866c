/*
 * Plain data holder for an installation id, a return URL, a string-to-integer licenseComponents
 * map and a year count, with no behaviour.
 */
using System.Collections.Generic;

namespace Zalmevan.Configurations.Entities
{
    public class CustomPropsPaypal
    {
        public string installationId { get; set; }

        public string returnURL { get; set; }

        public Dictionary<string, int> licenseComponents { get; set; }

        public int noOfYear { get; set; }
    }

   
}
