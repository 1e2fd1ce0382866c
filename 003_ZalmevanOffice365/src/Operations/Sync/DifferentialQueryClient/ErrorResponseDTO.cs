using System;
using System.IO;
using System.Xml.Serialization;

namespace Zalmevan.Office365.Operations.Sync.DifferentialQueryClient
{
    /// <summary>
    /// Parses an exception into a potentially more interesting exception.
    /// </summary>
    [Serializable()]
    internal class ParsedException : XmlErrorResponse
    {
        /// <summary>
        /// Initializes a new instance of the ParsedException class.
        /// </summary>
        public ParsedException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ParsedException class.
        /// </summary>
        /// <param name="code">The error code</param>
        /// <param name="message">The error message</param>
        public ParsedException(string code, string message)
        {
            Code = code;
            Message = new ErrorMessage { Value = message };
        }

        /// <summary>
        /// Initializes a new instance of the ParsedException class.
        /// </summary>
        /// <param name="error">The original error message</param>
        public ParsedException(XmlErrorResponse error)
        {
            Code = error.Code;
            InnerError = error.InnerError;
            Message = error.Message;
            Values = error.Values;
        }

        /// <summary>
        /// Parses the message of the exception and returns any extended error message found.
        /// </summary>
        /// <param name="ex">The exception to parse</param>
        /// <returns>The message and code of the passed</returns>
        public static ParsedException Parse(System.Exception ex)
        {
            if (ex == null)
            {
                throw new ArgumentNullException("ex");
            }

            if (!(ex is System.InvalidOperationException))
            {
                throw new ArgumentException("Exception is not of type InvalidOperationException", "ex");
            }

            ParsedException returnValue = new ParsedException();
            string originalMessage = ex.Message;
            if (ex.InnerException != null)
            {
                originalMessage = ex.InnerException.Message;
            }

            try
            {
                StringReader reader = new StringReader(originalMessage);
                XmlErrorResponse errorMessage = xmlSerializer.Deserialize(reader) as XmlErrorResponse;
                returnValue = new ParsedException(errorMessage);
            }
            catch (InvalidOperationException)
            {
            }

            if (string.IsNullOrEmpty(returnValue.Code))
            {
                returnValue.Code = originalMessage;
            }

            return returnValue;
        }


        /// <summary>
        /// This is used to parse error messages if it's an exception.
        /// </summary>
        private static XmlSerializer xmlSerializer = new XmlSerializer(typeof(XmlErrorResponse));
    }

    [Serializable()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata")]
    public class ErrorInnererror
    {

        private string messageField;

        private string typeField;

        private string stacktraceField;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("message")]
        public string Message
        {
            get
            {
                return this.messageField;
            }
            set
            {
                this.messageField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("type")]
        public string Type
        {
            get
            {
                return this.typeField;
            }
            set
            {
                this.typeField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("stacktrace")]
        public string StackTrace
        {
            get
            {
                return this.stacktraceField;
            }
            set
            {
                this.stacktraceField = value;
            }
        }
    }
}
