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

        /// <summary>Parents on the left, children on the right.</summary>
        [Obfuscation(Exclude=true)]
        LeftRight = 7,

        /// <summary>The selection-based layouts, in which thoughts of a zone can be reordered.</summary>
        [Obfuscation(Exclude=true)]
        SingleSelection = 8,

        [Obfuscation(Exclude=true)]
        MultipleSelectionVertical = 9,

        [Obfuscation(Exclude=true)]
        MultipleSelectionHorizontal = 10,

        /// <summary>Positional layouts of other editions (declared so code that tests for them compiles).</summary>
        [Obfuscation(Exclude=true)]
        Position2D = 11,

        [Obfuscation(Exclude=true)]
        Position3D = 12,
    }
}
