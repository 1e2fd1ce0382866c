namespace Zalmevan.ProductCore.Essentials.Delegation.Roles
{
    public class ReportList
    {
        public enum id
        {
            R_ID,
            R_IS_DISPLAYABLE
        }
    }
}
