/*
 * Builds and holds the delegation state of one report-board element. GetSource turns a Board,
 * BoardTab, BoardCategory or BoardItem into a flat map of its identifying ids. UpdateProps stores
 * such a map along with an enabled flag, and adds the linked sources of a ReturnConfig to the ones
 * already held. GetSource reads no instance state, so it can be called before or after
 * UpdateProps.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;

namespace Zalmevan.ProductCore.Essentials.ReportBoard
{
    public class DelegationConfig
    {
        public int delegationId { get; set; }
        public bool isEnabledForDelegation { get; set; }
        public Dictionary<string, int> source { get; set; } = new Dictionary<string, int>();
        /// <summary>
        /// This set only grows: UpdateProps unions into it and nothing here removes entries, so
        /// sources from repeated calls pile up.
        /// </summary>
        public HashSet<string> linkedSources { get; set; } = new HashSet<string>();
        public Dictionary<int, HashSet<string>> sourceByDelegationId = new Dictionary<int, HashSet<string>>();

        /// <summary>
        /// Omitting the flag sets isEnabledForDelegation to false rather than leaving it as it was.
        /// </summary>
        public void UpdateProps(Dictionary<string, int> source, ReturnConfig returnConfig,
            bool isEnabledForDelgation = false)
        {
            isEnabledForDelegation = isEnabledForDelgation;
            // Stores the caller's dictionary itself, not a copy, so later changes the caller makes
            // to it show here.
            this.source = source;
            linkedSources.UnionWith(returnConfig.linkedSources);
        }

        public Dictionary<string, int> GetSource<T>(T data)
        {
            var source = new Dictionary<string, int>();
            // Matches on the runtime type; null or any unlisted type hits no case, and the empty
            // dictionary created above is returned.
            switch (data)
            {
                case Board board:
                    source = new Dictionary<string, int> { { "boardId", board.boardId } };
                    break;
                // Each deeper level repeats its parents' ids, e.g. a BoardTab with boardId 3 and
                // tabId 7 gives {boardId: 3, tabId: 7}.
                case BoardTab boardTab:
                    source = new Dictionary<string, int>()
                    {
                        {
                            "boardId", boardTab.boardId
                        },
                        {
                            "tabId", boardTab.tabId
                        }
                    };
                    break;
                case BoardCategory boardCategory:
                    source = new Dictionary<string, int>()
                    {
                        {
                            "boardId", boardCategory.boardId
                        },
                        {
                            "tabId", boardCategory.tabId
                        },
                        {
                            "categoryId", boardCategory.categoryId
                        }
                    };
                    break;
                // The item's own id is stored under the key itemId, and its type is added as a
                // fifth entry.
                case BoardItem boardItem:
                    source = new Dictionary<string, int>()
                    {
                        {
                            "boardId", boardItem.boardId
                        },
                        {
                            "tabId", boardItem.tabId
                        },
                        {
                            "categoryId", boardItem.categoryId
                        },
                        {
                            "itemId", boardItem.id
                        },
                        {
                            "type", boardItem.type
                        }
                    };
                    break;
            }

            return source;
        }
    }
}
