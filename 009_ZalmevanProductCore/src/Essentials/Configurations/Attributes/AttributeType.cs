namespace Zalmevan.ProductCore.Essentials.Configurations.Attributes
{
    public enum AttributeType
    {
        /// <summary>
        /// None is the zero value, for attributes outside feature reports and insights.
        /// </summary>
        None = 0,
        //used in the feature reports
        Analytics = 1,

        Insights = 2,
        Attribute = 3
    }
}
