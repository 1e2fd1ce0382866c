/*
 * Holds the data shapes used around mail templates: product details, macro and template-type
 * descriptors, and layouts. EmailTemplateRequest bundles one template with the values to fill into
 * it. Every collection in EmailTemplateRequest starts empty and its strings start as string.Empty,
 * so readers of a fresh request see empty values rather than null.
 */
using Zalmevan.ProductCore.AppEnvironment;

namespace Zalmevan.ProductCore.Essentials.MailTemplates.Management
{
    public class ProductGeneralProperties
    {
        /// <summary>
        /// These initializers run on each construction, so every instance reads the configured
        /// endpoint, the machine name and the product and company names at that moment.
        /// </summary>
        public string productURL { get; set; } = ProductInfo.GetConfiguredEndpoint();
        public string machineName { get; set; } = Environment.MachineName;
        public string productName { get; set; } = ProductConfig.productName;
        public string companyName { get; set; } = ProductConfig.companyName;


    }
    public class EmailTesting
    {
        /// <summary>
        /// Each key maps to a list of rows, and each row is a list of cell values.
        /// </summary>
        public Dictionary<string, List<List<object>>>? listOfaccounts { get; set; }
        public Dictionary<string, List<List<object>>>? listOfschedules { get; set; }
    }
    public class TemplateMacros
    {
        public int id { get; set; }
        public List<MacroProps> property { get; set; }
        public List<String> classname { get; set; }
    }
    public class TemplateTypes
    {
        public int baseId { get; set; }
        public string moduleName { get; set; }
        public string moduleDisplayName { get; set; }
    }
    public class MacroProps
    {
        public string value { get; set; }
        public string type { get; set; }
        public string displayName { get; set; }
        public string generictype1 { get; set; }
        public string persistentModelName { get; set; }
        public string generictype2 { get; set; }

    }
    public class ObjectHeader
    {
        public string title { get; set; }
        public int width { get; set; }
    }
    public class MacroClass
    {
        public string name { get; set; }
        public string displayName { get; set; }
    }
    public class ObjectTitle
    {
        public string reportName { get; set; }
        public int count { get; set; }
        public string persistentModelDisplayName { get; set; }
    }
    public class EmailTemplateLayouts
    {
        public int id { get; set; }
        public string name { get; set; }
        public int baseId { get; set; }
        public string content { get; set; }
        public string contentCode { get; set; }
        public string contentCss { get; set; }
        public string iconSrc { get; set; }
        public string thumbnail { get; set; }
    }

    public class EmailTemplateRequest
    {
        /// <summary>
        /// A new request already carries a fresh, empty EmailTemplateInfo, so Template stays
        /// non-null until it is overwritten.
        /// </summary>
        public EmailTemplateInfo Template { get; set; } = new EmailTemplateInfo();
        public Dictionary<string, Object> ObjectValues { get; set; } = new Dictionary<string, Object>();

        public Dictionary<string, List<List<Object>>> ListObjectValues { get; set; } = new Dictionary<string, List<List<Object>>>();

        public string FilePath { get; set; } = string.Empty;

        public Dictionary<string, Object> CustomContentByElementId { get; set; } = new Dictionary<string, Object>();

        public string CustomSubject { get; set; } = string.Empty;

        /// <summary>
        /// Unlike ListObjectValues, these row lists are keyed by an int rather than a string.
        /// </summary>
        public Dictionary<int, List<List<Object>>> ListReportObjectValues { get; set; } = new Dictionary<int, List<List<Object>>>();

        /// <summary>
        /// Both flags stay false unless a caller sets them.
        /// </summary>
        public bool ForceAdvancedMail { get; set; } = false;

        public bool needEscapeHtml { get; set; } = false;
    }
}
