/*
 * Holds the result of one workflow node step: the id of the next node, optional info and error
 * messages, and a hold flag. Both constructors are private, so instances come only from the static
 * factories below.
 */
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow
{
    public class NodeResponse
    {

        public virtual string nextNodeId { get; set; }

        public virtual string errorMessage { get; set; }

        public virtual string infoMessage { get; set; }

        public virtual bool doHold { get; set; }

        private NodeResponse() { }

        private NodeResponse(string nextNodeId, string infoMessage, string errorMessage)
        {
            this.nextNodeId = nextNodeId;
            this.infoMessage = infoMessage;
            this.errorMessage = errorMessage;
        }

        public static NodeResponse OnSuccessNode(string nextNodeId, string infoMessage = null, string errorMessage = null)
        {
            return new NodeResponse(nextNodeId, infoMessage, errorMessage);
        }

        /// <summary>
        /// Sets only the hold flag, so the next node id and both messages stay null.
        /// </summary>
        public static NodeResponse DoHold()
        {
            return new NodeResponse
            {
                doHold = true
            };
        }

        /// <summary>
        /// Builds the same shape as OnSuccessNode, but every argument is optional, so the next node
        /// id may be null.
        /// </summary>
        public static NodeResponse Wait(string nextNodeId = null, string infoMessage = null, string errorMessage = null)
        {
            return new NodeResponse(nextNodeId, infoMessage, errorMessage);
        }

        /// <summary>
        /// The next node id stays null and only the error message is set.
        /// </summary>
        internal static NodeResponse UpdateError(string errorMsg)
        {
            return new NodeResponse() { errorMessage = errorMsg };
        }
    }
}
