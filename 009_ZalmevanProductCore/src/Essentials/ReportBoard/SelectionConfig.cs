/*
 * Holds the selection state of report-board entries: selected and total counts, per-type selected
 * counts and a rule set keyed by int. Each RulesConfig groups the board, tab, category and item
 * ids of one rule, and all of them start empty.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;

namespace Zalmevan.ProductCore.Essentials.ReportBoard
{
    public class SelectionConfig
    {
        public bool isSelected { get; set; }
        public bool isPartiallySelected { get; set; }
        public int selectedCount { get; set; }
        public int totalCount { get; set; }
        /// <summary>
        /// This property has no initializer, so it stays null until assigned.
        /// </summary>
        public Dictionary<int, RulesConfig> ruleSet { get; set; }
        public Dictionary<int, int> selectedItemByType { get; set; } = new Dictionary<int, int>();

        /// <summary>
        /// Counts only delegation-enabled entries; with the default false the call does nothing.
        /// </summary>
        public void IncrementTotalCount(bool isEnabledForDelegation = false)
        {
            if (isEnabledForDelegation)
            {
                this.totalCount += 1;
            }
        }

        public class RulesConfig
        {
            public HashSet<int> boards { get; set; }
            public Dictionary<int, HashSet<int>> tabs { get; set; }
            public Dictionary<int, Dictionary<int, HashSet<int>>> categories { get; set; }
            public Dictionary<int, HashSet<int>> items { get; set; }

            /// <summary>
            /// Starts every collection empty so callers can add to them without null checks.
            /// </summary>
            public RulesConfig()
            {
                this.boards = new HashSet<int>();
                this.tabs = new Dictionary<int, HashSet<int>>();
                this.categories = new Dictionary<int, Dictionary<int, HashSet<int>>>();
                this.items = new Dictionary<int, HashSet<int>>();
            }
        }
    }
}
