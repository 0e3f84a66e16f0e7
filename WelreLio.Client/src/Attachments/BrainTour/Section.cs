/*
 * Section is one tour section: ordered thought ids plus its own cursor ItemNum.
 * BrainTourAttachment stores Guid arrays and never uses Item.
 */
using WelreLio.Core.Response;

namespace WelreLio.Client.Attachments.BrainTour
{
    public class Section
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Guid[] Items { get; set; }
        public int ItemNum;
    }

    public class Item
    {
        public string Id { get; set; }
        public string Description { get; set; }
    }
}
