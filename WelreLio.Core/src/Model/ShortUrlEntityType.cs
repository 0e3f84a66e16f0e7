/*
 * Entity a short URL points to. Values are explicit and not in line order: Link is 3, between
 * Thought 2 and Attachment 4.
 */
using System.Reflection;

namespace WelreLio.Core.Model
{
    public enum ShortUrlEntityType
    {
        [Obfuscation(Exclude=true)]
        Thought = 2,

        [Obfuscation(Exclude=true)]
        Attachment = 4,

        [Obfuscation(Exclude=true)]
        Link = 3
    }
}
