// Stand-in for the networking library (FishNet, Il2CppFishNet.*): namespaces that src/ imports but uses nothing from, for running the mod outside the game.
namespace Il2CppFishNet.Managing { internal static class NamespaceAnchor { } }
namespace Il2CppFishNet.Object { internal static class NamespaceAnchor { } }
namespace Il2CppFishNet.Object.Synchronizing { internal static class NamespaceAnchor { } }
