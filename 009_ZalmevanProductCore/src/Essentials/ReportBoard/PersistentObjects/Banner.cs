/*
 * Plain data holder for a banner on a board tab, located by its board and tab ids and carrying the
 * title, description, button, action and image class text.
 */
namespace Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects
{
    public class Banner
    {
        public virtual int boardId { get; set; }

        public virtual int tabId { get; set; }

        public virtual string title { get; set; }

        public virtual string description { get; set; }

        public virtual string button { get; set; }


        public virtual string action { get; set; }

        public virtual string imageClass { get; set; }
    }
}
