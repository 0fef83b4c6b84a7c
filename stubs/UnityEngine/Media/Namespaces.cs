// Stand-in for the Unity engine: namespaces of the UI, event, navigation and Input System modules that the mod imports without using a type from them, for running the mod outside the game.
namespace UnityEngine.UI { internal static class NamespaceAnchor { } }
namespace UnityEngine.EventSystems { internal static class NamespaceAnchor { } }
namespace UnityEngine.AI { internal static class NamespaceAnchor { } }
namespace UnityEngine.InputSystem { internal static class NamespaceAnchor { } }
namespace UnityEngine.InputSystem.UI { internal static class NamespaceAnchor { } }
namespace UnityEngine.InputSystem.LowLevel { internal static class NamespaceAnchor { } }
