/*
 * Plain models for how-to content, each filled from a spreadsheet row of the same name. They form
 * a hierarchy joined by id lists: MainSheet.container names Container ids, Container.actionItems
 * names ActionItems ids, and ActionItems.actionItems and actionSteps name nested items and steps.
 * WhatsNewCache resolves these string lists into the data and steps collections on copies of the
 * cached rows. The target lists start out empty so items can be added without null checks. An id
 * that matches no row is simply not resolved.
 */
using System.Collections.Generic;
namespace Zalmevan.ProductCore.Essentials.HowTo.Configuration {
    public class ActionItems {

        public string id { get; set; }
        
        public string title { get; set; }
        
        public string description { get; set; }
        
        public string buttonName { get; set; }
        
        public string preAction { get; set; }
        
        public string externalLink { get; set; }
        
        public string externalLinkSource { get; set; }

        public string linkIconClass { get; set; }
        
        public string targetAction { get; set; }
        /// <summary>
        /// Both are nullable, so an empty spreadsheet cell stays null instead of becoming 0.
        /// </summary>
        public int? type {get; set;}

        public int? workLoadType { get; set;}

        public List<int> uniqueId {get; set;} 

        /// <summary>
        /// Ids of ActionSteps rows; once resolved, they are appended in this order to steps.
        /// </summary>
        public List<string> actionSteps {get; set;}
        
        /// <summary>
        /// Starts empty and is filled only on copies, never on the cached originals.
        /// </summary>
        public List<ActionSteps> steps {get; set;} = new List<ActionSteps>();
        
        public List<ActionItems> data {get; set;} = new List<ActionItems>();
        
        public List<string> restriction {get; set;}
        /// <summary>
        /// Ids of other ActionItems; each resolved item is added to data and resolved recursively
        /// in turn.
        /// </summary>
        public List<string> actionItems {get; set;}
        
        public bool isExpandedAlways { get; set; }

        public bool checkOnCurrentPage {get; set;}

        public string tourId { get; set; }
        
        public string successMessage { get; set; }
        
        public string failureMessage { get; set; }
        
        public Dictionary<object, object> dataJson { get; set; }
        
    }

    public class ActionSteps {
        public string id { get; set; }
        
        public string content { get; set; }

        public string placement { get; set; }

        public string animatedClass { get; set; }
        
        public string action { get; set; }
        
        public string selectorElement { get; set; }
        
        public string targetSelectorElement { get; set; }
        
        public string mouseEvents { get; set; }

        public bool isTooltipFixed { get; set; }
    }

    public class Container {
        
        public string id { get; set; }
        
        public string title { get; set; }
        
        public string iconClass { get; set; }
        
        public string preAction { get; set; }
        
        public string tagName { get; set; }
        
        public string tagColor { get; set; }
        
        public bool toHideInRhs { get; set; }
        
        public bool hideIcon { get; set; }
        
        /// <summary>
        /// Ids of ActionItems rows, resolved into data in list order.
        /// </summary>
        public List<string> actionItems {get; set;}
        
        public List<ActionItems> data {get; set;} = new List<ActionItems>();
        
    }

    public class MainSheet {
        
        public string id { get; set; }
        
        public string name { get; set; }
        
        /// <summary>
        /// Ids of Container rows; a null list makes resolution of this sheet stop with a logged
        /// exception.
        /// </summary>
        public List<string> container {get; set;}
        
        public bool isExpandedAlways { get; set; }
        
        public string version { get; set; }
        
        /// <summary>
        /// An excluded sheet is left out of the what's-new result, and for a service override this
        /// also hides the default sheet with the same id.
        /// </summary>
        public bool isExcluded { get; set; }
        
        public List<Container> data {get; set;} = new List<Container>();
    }
}
