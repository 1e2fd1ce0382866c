/*
 * Describes one parameter of an action, read by ActionConfigLoader from the sheet named after that
 * action.
 */
namespace Zalmevan.ProductCore.Essentials.Mgmt.Action
{
    public class ActionParam
    {
        public virtual int actionId { get; set; }
        public virtual string paramName { get; set; }
        public virtual string paramType { get; set; }
        public virtual string globalIdentifier { get; set; }
        public virtual bool isMandatory { get; set; }
    }
}
