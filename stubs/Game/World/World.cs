// Stand-in for the game (Il2CppScheduleOne: Money, GameTime, Persistence, GameInput): money, the clock and weekday, saving and loading, for running the mod outside the game.
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppScheduleOne
{
    /// <summary>The game's input state: whether a text field has the keyboard.</summary>
    public static class GameInput
    {
        public static bool IsTyping { get; set; }
    }
}

namespace Il2CppScheduleOne.Money
{
    /// <summary>The player's cash in the pocket and the balance in the bank.</summary>
    public class MoneyManager : NetworkSingleton<MoneyManager>
    {
        /// <summary>The icon the game shows on laundering notifications.</summary>
        public Sprite LaunderingNotificationIcon;

        public float cashBalance { get; private set; }

        public float onlineBalance { get; private set; }

        /// <summary>Adds change to the cash (negative takes); cash never goes below zero.</summary>
        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false)
        {
            cashBalance = Mathf.Max(0f, cashBalance + change);
        }

        /// <summary>A bank transaction of unitAmount times quantity.</summary>
        public void CreateOnlineTransaction(string transaction_Name, float unit_Amount, float quantity, string transaction_Note)
        {
            onlineBalance += unit_Amount * quantity;
        }
    }
}

namespace Il2CppScheduleOne.GameTime
{
    public enum EDay
    {
        Monday = 0,
        Tuesday = 1,
        Wednesday = 2,
        Thursday = 3,
        Friday = 4,
        Saturday = 5,
        Sunday = 6,
    }

    /// <summary>
    /// The game clock: the time of day as HHMM and the days elapsed since the save began; the
    /// weekday follows from the days (day 0 is a Monday).
    /// </summary>
    public class TimeManager : NetworkSingleton<TimeManager>
    {
        int minuteOfDay;

        public int ElapsedDays { get; set; }

        public EDay CurrentDay => (EDay)(ElapsedDays % 7);

        /// <summary>The time of day as HHMM, e.g. 2130 for 9:30 PM.</summary>
        public int CurrentTime => minuteOfDay / 60 * 100 + minuteOfDay % 60;

        /// <summary>Minutes since the save began.</summary>
        public int GetTotalMinSum() => ElapsedDays * 1440 + minuteOfDay;

        /// <summary>Sets the time of day from HHMM; minutes past 59 or hours past 23 wrap.</summary>
        public void SetTime_Server(int time)
        {
            int minutes = time / 100 * 60 + time % 100;
            minuteOfDay = ((minutes % 1440) + 1440) % 1440;
        }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    /// <summary>A save on disk.</summary>
    public class SaveInfo
    {
        public string SavePath;

        public SaveInfo(string savePath) { SavePath = savePath; }
    }

    /// <summary>Saving: Save writes the game and then fires onSaveComplete.</summary>
    public class SaveManager : Singleton<SaveManager>
    {
        public UnityEvent onSaveComplete = new UnityEvent();

        public void Save() => onSaveComplete.Invoke();

        protected override Component CloneComponent()
        {
            var copy = (SaveManager)base.CloneComponent();
            copy.onSaveComplete = new UnityEvent();
            return copy;
        }
    }

    /// <summary>Loading: which save is loaded, from which folder.</summary>
    public class LoadManager : Singleton<LoadManager>
    {
        /// <summary>The save played last, or null when there is none.</summary>
        public static SaveInfo LastPlayedGame { get; set; }

        public bool IsGameLoaded { get; set; }

        public bool IsLoading { get; set; }

        public string LoadedGameFolderPath { get; set; }

        /// <summary>Takes the save as the loaded one.</summary>
        public void StartGame(SaveInfo info, bool allowLoadStacking = false, bool allowSceneReload = true)
        {
            if (info == null) return;
            LoadedGameFolderPath = info.SavePath;
            LastPlayedGame = info;
            IsGameLoaded = true;
        }
    }
}
