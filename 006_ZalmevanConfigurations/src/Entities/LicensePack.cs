/*
 * Holds one name, given at construction and publicly settable afterwards.
 */
namespace Zalmevan.Configurations.Entities
{
    public class LicensePack
    {
        public string name { get; set; }

        public LicensePack(string name)
        {
            this.name = name;
        }
    }
}
