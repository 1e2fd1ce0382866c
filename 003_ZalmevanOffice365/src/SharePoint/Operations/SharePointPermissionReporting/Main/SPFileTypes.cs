/*
 * File type codes run in declaration order from Others 0 to Calender 21; None is -1, so a default
 * value reads as Others.
 */
namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

public enum SPFileTypes
{
    None=-1,
    Others,
    Folders,
    Ms_Access,
    Ms_Word,
    Json,
    Ms_OneNote,
    Ms_OneNoteSection,
    Pdf,
    Ms_Excel,
    Ms_PowerBi,
    Ms_PowerPoint,
    Ms_Publish,
    Ms_Visio,
    Audio,
    Image,
    Text,
    Video,
    Loop_Components,
    Text_Csv,
    Text_Html,
    Text_Css,
    Calender
}
