/*
 * Mutable status record for a scan. It holds a main message, progress text and finished text, plus
 * the key and item being processed right now.
 */
namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement
{
    public class ScanInfo
    {
        public string mainMessage;
        public string finishedInfo;
        public string progress;

        public string currentKey;

        public object currentItem;

        public ScanInfo()
        {
        }

        public ScanInfo(string mainMessage, string progress, string finishedInfo)
        {
            this.mainMessage = mainMessage;
            this.finishedInfo = finishedInfo;
            this.progress = progress;
        }

        /// <summary>
        /// Takes the same argument order as the three-argument constructor: message, then progress,
        /// then finished info.
        /// </summary>
        public void SetStatus(string mainMessage, string progress, string finishedInfo)
        {
            this.mainMessage = mainMessage;
            this.finishedInfo = finishedInfo;
            this.progress = progress;
        }
    }
}
