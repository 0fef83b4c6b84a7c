using System;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppTMPro;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;
using Il2CppScheduleOne.Casino;
using Il2CppScheduleOne.ConstructableScripts;
using Il2CppScheduleOne.Core.Attributes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Level;
using Il2CppScheduleOne.Noise;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.ObjectScripts.Cash;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Casino;
using Il2CppScheduleOne.VoiceOver;
using Il2CppScheduleOne.Audio;

namespace SyroNor;

public partial class Core
{
}
