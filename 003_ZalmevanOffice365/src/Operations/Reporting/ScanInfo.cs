/*
 * Mutable progress holder for a scan: three message strings plus the key and item currently being
 * processed. Both the three-argument constructor and SetStatus take the strings in the order main
 * message, progress, finished info.
 */
using System;

namespace Zalmevan.Office365.Operations.Reporting
{
    public class ScanInfo
    {
        public String mainMessage;
        public String finishedInfo;
        public String progress;

        public String currentKey;
        public Object currentItem;

        public ScanInfo()
        {

        }

        public ScanInfo(String mainMessage, String progress, String finishedInfo)
        {
            this.mainMessage = mainMessage;
            this.finishedInfo = finishedInfo;
            this.progress = progress;
        }

        public void SetStatus(String mainMessage, String progress, String finishedInfo)
        {
            this.mainMessage = mainMessage;
            this.finishedInfo = finishedInfo;
            this.progress = progress;
        }
    }
}
