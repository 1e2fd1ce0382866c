using Zalmevan.Common.Constants;

namespace Zalmevan.ProductCore.Essentials.StatMapping
{
    /// <summary>
    /// The condition codes that the stat call-backs put first in a criteria list
    /// ({ column, [code, value] }). Those lists are read as filters with the code taken as a
    /// ComparisonOperator (CommonUtils.ConvertFitlersToReportRule), so each member carries that
    /// operator's number.
    /// </summary>
    public enum ComparisonType
    {
        GreaterThanEqualTo = (int)ComparisonOperator.GreaterThanEqual,
        Between = (int)ComparisonOperator.BETWEEN,
        LikeStringList = (int)ComparisonOperator.LIKE,
    }
}
