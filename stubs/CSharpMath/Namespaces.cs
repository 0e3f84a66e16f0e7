// Stand-in for the CSharpMath renderer: callers name these namespaces in using lines but call
// nothing in them, so each holds only a marker.
namespace CSharpMath { internal static class Namespace { } }
namespace CSharpMath.Atom { internal static class Namespace { } }
namespace CSharpMath.Editor { internal static class Namespace { } }
namespace CSharpMath.Rendering { internal static class Namespace { } }
namespace CSharpMath.Rendering.BackEnd { internal static class Namespace { } }
