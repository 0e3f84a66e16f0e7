/*
 * How far a URL update reaches, from favicon only (0) to thought name (2).
 */
namespace WelreLio.Core.Model.Transient
{
    public enum UrlUpdateType
    {
        FaviconOnly = 0,

        FaviconAndAttachmentNameOnly = 1,

        FaviconAndAttachmentAndThoughtName = 2,
    }
}
