using System;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    /// <summary>
    /// Specifies the bitmask of various permission for a SharePoint Object.
    /// </summary>
    [Flags]
    public enum SPBasePermissions : long
    {
        //
        // Summary:
        //     Specifies an empty bitmask.
        EmptyMask = 0x00000000000,
        //
        // Summary:
        //     Specifies view access to list items. For sites, specifies that the user can view
        //     contents of lists and documents in document libraries.
        ViewListItems = 0x00000000001,
        //
        // Summary:
        //     Specifies add access to list items. For sites, specifies that the user can add
        //     new list items to lists and documents to document libraries.
        AddListItems = 0x00000000002,
        //
        // Summary:
        //     Specifies that view access requires an open call.
        ViewItemsRequiresOpen = 0x00000000003,
        //
        // Summary:
        //     Specifies edit access to list items. For sites, specifies that the user can edit
        //     contents of list items.
        EditListItems = 0x00000000004,
        //
        // Summary:
        //     Specifies delete access to list items. For sites, specifies that the user can
        //     delete list items, documents, and folders in document libraries.
        DeleteListItems = 0x00000000008,
        //
        // Summary:
        //     Specifies approve access to list items. For sites, specifies that the user can
        //     approve a minor version of a list item or document.
        ApproveItems = 0x00000000010,
        //
        // Summary:
        //     Specifies open access to list items. For sites, specifies that the user can open
        //     lists and folders to access documents contained therein.
        OpenItems = 0x00000000020,
        /// <summary>
        /// Each member is a single bit, so a permission set is a bitwise OR of these values and a
        /// check is a mask test.
        /// </summary>
        ViewVersions = 0x00000000040,
        DeleteVersions = 0x00000000080,
        CancelCheckout = 0x00000000100,
        ManagePersonalViews = 0x00000000200,
        ManageLists = 0x00000000800,
        ViewFormPages = 0x00000001000,
        AnonymousSearchAccessList = 0x00000002000,
        /// <summary>
        /// Values jump from 0x2000 to 0x10000 here, so bits 0x4000 and 0x8000 carry no named
        /// member.
        /// </summary>
        Open = 0x00000010000,
        ViewPages = 0x00000020000,
        AddAndCustomizePages = 0x00000040000,
        ApplyThemeAndBorder = 0x00000080000,
        ApplyStyleSheets = 0x00000100000,
        ViewUsageData = 0x00000200000,
        CreateSSCSite = 0x00000400000,
        ManageSubwebs = 0x00000800000,
        CreateGroups = 0x00001000000,
        ManagePermissions = 0x00002000000,
        BrowseDirectories = 0x00004000000,
        BrowseUserInfo = 0x00008000000,
        AddDelPrivateWebParts = 0x00010000000,
        UpdatePersonalWebParts = 0x00020000000,
        ManageWeb = 0x00040000000,
        AnonymousSearchAccessWebLists = 0x00080000000,
        /// <summary>
        /// Bits 0x100000000 through 0x800000000 carry no named member; a raw mask can still hold
        /// them.
        /// </summary>
        UseClientIntegration = 0x01000000000,
        UseRemoteAPIs = 0x02000000000,
        ManageAlerts = 0x04000000000,
        CreateAlerts = 0x08000000000,
        EditMyUserInfo = 0x10000000000,
        /// <summary>
        /// This bit sits far above the others, so the underlying type must stay long; an int would
        /// not hold it.
        /// </summary>
        EnumeratePermissions = 0x4000000000000000,
        /// <summary>
        /// All 63 low bits set, so every named member tests as present within this mask.
        /// </summary>
        FullMask = 0x7FFFFFFFFFFFFFFF, //
                                       // Summary:
                                       //     Specifies that all rights are included in the bitmask.
    }
}
