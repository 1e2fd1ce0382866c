/*
 * Data shapes for a dropdown whose options are grouped under tabs. A tab has a numeric id and a
 * label; GroupedOptions pairs one tab with a list of option dictionaries, and GroupedOption nests
 * a list of those groups under a parent tab.
 */
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Delegation {
    public class AdvanceDropdownTab {
        public int id { get; set; }
        public string label { get; set; }
        /// <summary>
        /// The Name argument is stored as label.
        /// </summary>
        public AdvanceDropdownTab(int Id, string Name) {
            id = Id;
            label = Name;
        }
    }
    public class GroupedOptions {
        public AdvanceDropdownTab tab { get; set; }
        public List<Dictionary<string,object>> options { get; set; }
        public GroupedOptions() { }
    }

    public class GroupedOption {
        public AdvanceDropdownTab tab { get; set; }
        public List<GroupedOptions> options { get; set; }
        public GroupedOption() { }
    }

    public static class RoleDropdownTabOptions {
        /// <summary>
        /// The role tabs are fixed id and label pairs, with ids 0 to 3 in declaration order.
        /// </summary>
        public static readonly (int Id, string Label) Default = new(0, "Default");
		public static readonly (int Id, string Label) Reader = new(1, "Built-in Reader");
		public static readonly (int Id, string Label) Manager = new(2, "Built-in Manager");
		public static readonly (int Id, string Label) Custom = new(3, "Custom");
	}
}
