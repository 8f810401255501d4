// Namespaces that src/ names only in `using` lines. A namespace of a referenced assembly exists
// only if a type lives in it, so each holds one internal placeholder (invisible to the game).
namespace Framework.Math { internal static class CNamespacePlaceholder { } }
namespace Framework.Text { internal static class CNamespacePlaceholder { } }
namespace Framework.Network { internal static class CNamespacePlaceholder { } }
namespace Framework.Subsystems { internal static class CNamespacePlaceholder { } }
namespace Framework.Geom { internal static class CNamespacePlaceholder { } }
namespace Framework.Agents { internal static class CNamespacePlaceholder { } }
namespace Framework.Behaviors { internal static class CNamespacePlaceholder { } }
namespace Framework.Sound { internal static class CNamespacePlaceholder { } }
namespace Framework.Gfx.Debug { internal static class CNamespacePlaceholder { } }
namespace Microsoft.Xna.Framework.Net { internal static class CNamespacePlaceholder { } }
