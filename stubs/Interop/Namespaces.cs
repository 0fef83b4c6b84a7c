// Stand-in for the IL2CPP interop layer: namespaces that src/ imports but uses nothing from, for running the mod outside the game.
namespace Il2CppInterop.Runtime.Attributes { internal static class NamespaceAnchor { } }
namespace Il2CppInterop.Runtime.Injection { internal static class NamespaceAnchor { } }
namespace Il2CppInterop.Runtime.Runtime { internal static class NamespaceAnchor { } }
namespace Il2CppInterop.Runtime.XrefScans { internal static class NamespaceAnchor { } }
namespace Il2CppInterop.Runtime.InteropTypes.Fields { internal static class NamespaceAnchor { } }
namespace Il2CppSystem.IO { internal static class NamespaceAnchor { } }
namespace Il2CppSystem.Reflection { internal static class NamespaceAnchor { } }
namespace Il2Cpp { internal static class NamespaceAnchor { } }
namespace Il2CppInputSystem { internal static class NamespaceAnchor { } }
