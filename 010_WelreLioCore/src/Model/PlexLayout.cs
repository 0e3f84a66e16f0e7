using System.Reflection;

namespace WelreLio.Core.Model
{
    public enum PlexLayout
    {
        /// <summary>
        /// Explicit values keep stored layouts stable; zero is Undefined, so a default field
        /// selects no layout.
        /// </summary>
        [Obfuscation(Exclude=true)]
        Undefined = 0,

        [Obfuscation(Exclude=true)]
        Normal = 1,

        [Obfuscation(Exclude=true)]
        NormalPlusOne = 2,

        [Obfuscation(Exclude=true)]
        Outline = 3,

        [Obfuscation(Exclude=true)]
        Mindmap = 4,

        [Obfuscation(Exclude=true)]
        Force = 5,

        /// <summary>The client's shadow plex layout (laid out from the thoughts in the current zone ranges).</summary>
        [Obfuscation(Exclude=true)]
        ShadowPlex = 6,
    }
}
