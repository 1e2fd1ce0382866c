
/*
 * Holds one name and value pair as two settable strings.
 */
namespace Zalmevan.Office365.MessageCenter
{
    public class Details 
    {
        public virtual string Name { get; set; }
        public virtual string Value { get; set; }
    }
}
