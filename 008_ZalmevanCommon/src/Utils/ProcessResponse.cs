/*
 * Holds the outcome of a process run: its id, its error level and, when given, the error and
 * output text.
 */
namespace Zalmevan.Common.Utils
{
    public class ProcessResponse
    {
        public int ProcessId { get; set; }
        public int ErrorLevel { get; set; }

        public string ErrorMsg { get; set; }
        public string OutputMsg { get; set; }

        public ProcessResponse(int processId, int errorLevel, string errorMsg = null, string outputMsg = null)
        {
            ProcessId = processId;
            ErrorLevel = errorLevel;
            ErrorMsg = errorMsg;
            OutputMsg = outputMsg;
        }
    }
}
