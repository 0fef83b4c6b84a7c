// Stand-in for the game (Il2CppScheduleOne): avatar and NPC namespaces the mod imports but takes nothing from, for running the mod outside the game.
// A namespace exists in C# only when a type is declared in it; each gets one small internal placeholder.

namespace Il2CppScheduleOne.Avatar { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.AvatarFramework.Accessories { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.AvatarFramework.Clothing { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.AvatarFramework.Customization { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.AvatarFramework.Eyes { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.AvatarFramework.Face { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.AvatarFramework.Hair { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.AvatarFramework.Hats { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.AvatarFramework.Skin { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.Cartel { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.Cartel.UI { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.Combat { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.Employees { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.FistBump { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.Law { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.Messaging { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.NPCs.Activities { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.NPCs.CharacterClasses { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.NPCs.Coordination { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.NPCs.Movement { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.NPCs.Relation { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.Stealth { internal static class NamespaceAnchor { } }
