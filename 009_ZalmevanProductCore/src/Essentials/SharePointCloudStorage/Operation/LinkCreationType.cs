namespace Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Operation;

/// <summary>
/// What a sharing link is made for when reports are stored in SharePoint: one link per file in the
/// folder, or one link for the folder itself.
/// </summary>
public enum LinkCreationType
{
    IndividualFiles,
    Folder
}
