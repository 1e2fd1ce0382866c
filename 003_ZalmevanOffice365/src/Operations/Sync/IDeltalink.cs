/*
 * Contract for a paging link: the current link, a delta flag, a start link, a resume link for use
 * after an error, and Update.
 */
namespace Zalmevan.Office365.Operations.Sync
{
    public interface IDeltalink
    {
        string nextLink { get; set; }

        bool isDeltaLink { get; set; }

        string GetInitLink();

        string GetResumableLinkWhenNextLinkOnError();

        bool Update();
    }
}
