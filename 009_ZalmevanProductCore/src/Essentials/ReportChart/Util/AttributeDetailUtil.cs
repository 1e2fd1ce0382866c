/*
 * Each static method tests one bit of an attribute detail flag: IsUniqueAttribute bit value 1,
 * IsEliminatedInDefaultChart 2, IsAvgNeededInsteadOfTotalInStats 64.
 */
using Zalmevan.Configurations;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;

namespace Zalmevan.ProductCore.Essentials.ReportChart.Util
{
    public class AttributeDetailUtil
    {
        public static bool IsUniqueAttribute(int attrDetailFlag)
        {
            // Bits are tested independently, so 67 (64+2+1) passes all three checks and 4 passes
            // none.
            if ((attrDetailFlag & 1) == 1)
                return true;
            return false;
        }

        public static bool IsEliminatedInDefaultChart(int attrDetailFlag)
        {
            if ((attrDetailFlag & 2) == 2)
                return true;
            return false;
        }

        public static bool IsAvgNeededInsteadOfTotalInStats(int attrDetailFlag)
        {
            if ((attrDetailFlag & 64) == 64)
                return true;
            return false;
        }
    }
}
