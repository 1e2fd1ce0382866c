/*
 * Carries the fields a picker shows for one item, plus nested advanced settings and environment
 * variables, each of which repeats the pickerId. It contains no logic: every value is set and read
 * directly, and both nested objects are null until assigned. The string settings are stored
 * exactly as given, with no parsing here.
 */
using System;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    public class PickerDisplayInfo
    {
        public string pickerId { get; set; }
        public int reportId { get; set; }
        public string UniqueMappingId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string SubInfo1 { get; set; }
        public string SubInfo2 { get; set; }
        public string SubInfo3 { get; set; }
        public string DisplayPicture { get; set; }
        public string DisplayPictureIcon { get; set; }
        public string DisplayPictureAlt { get; set; }
        public string CompactName { get; set; }
        public string Label { get; set; }
        public string Flags { get; set; }

        /// <summary>
        /// Null unless assigned; its own pickerId is not kept in step with the outer one.
        /// </summary>
        public PickerAdvSettings pickerAdvSettings { get; set; }

        public PickerEnvVariables pickerEnvVariables { get; set; }

        /// <summary>
        /// Column and filter options held as raw strings, with no parsing in this class.
        /// </summary>
        public class PickerAdvSettings
        {
            public string pickerId { get; set; }
            public string easyFiltersColumns { get; set; }
            public string searchByColumns { get; set; }
            public string sortByColumns { get; set; }
            public string scopeFilter { get; set; }
            public string defaultFilters { get; set; }
            public string imageClass { get; set; }
            public string labelConfig { get; set; }
        }

        public class PickerEnvVariables
        {
            public string pickerId { get; set; }
            public string envName { get; set; }
            public string envBtns { get; set; }
            public string envBtnClass { get; set; }
            public string noDataFoundMsg { get; set; }
            public string envIconClass { get; set; }
            public string envModelName { get; set; }
            public string envModelNamePlural { get; set; }
            public string ItemAddWarning { get; set; }
            /// <summary>
            /// The only non-string setting, which defaults to false.
            /// </summary>
            public bool showClearAll { get; set; } 
        }
    }
}
