using System;

namespace Zalmevan.ProductCore.Essentials.Dashboard
{
    /// <summary>
    /// Storage units that a dashboard value can be shown in; Default leaves the unit choice to the
    /// caller.
    /// </summary>
    public static class OtherSettingsStorageType
    {
        public const string Default = "Default";

        public const string Byte = "Byte";

        public const string KB = "KB";

        public const string MB = "MB";

        public const string GB = "GB";

        public const string TB = "TB";
    }
}
