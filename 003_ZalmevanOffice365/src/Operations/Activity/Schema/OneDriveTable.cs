using Zalmevan.Office365.Operations.Activity;


namespace Zalmevan.Office365.Operations.Activity.Schema
{
}
