using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Map;

namespace SyroNor;

public partial class Core
{
    // One of the game's buildings the mod takes over (church, Bud's Bar, nightclub): its door in
    // the town, and the interior built far off the map at Origin.
    internal class Building
    {
        // What the game calls the building (NPCEnterableBuilding.BuildingName).
        public string GameName { get; set; }
        public string EnterText { get; set; }
        public string ExitText { get; set; }
        // Opening hours as HHMM; To may be earlier than From (open across midnight). Both left at
        // 0 means always open.
        public int OpenFrom { get; set; }
        public int OpenTo { get; set; }
        public Vector3 Origin { get; set; }
        // Where the player lands on entering, local to Origin, and the way he faces.
        public Vector3 Entrance { get; set; }
        public float EntranceYaw { get; set; }
        // The inside of the front door, local to Origin: visitors come in and leave there.
        public Vector3 InsideDoor { get; set; }
        public float SeatHipHeight { get; set; }
        public Vector3 EnclosureCenter { get; set; }
        public Vector3 EnclosureSize { get; set; }
        public bool IsChurch { get; set; }
        public bool ServesDrinks { get; set; }
        // Builds the interior under the given root.
        public Action<Building, Transform> Build { get; set; }
        // A visitor's way from a seat out to the inside door (null: straight to the door).
        public Func<Building, AvatarSeat, List<Vector3>> Route { get; set; }

        // Found in the scene and built: all cleared by Reset.
        public NPCEnterableBuilding GameBuilding { get; set; }
        public StaticDoor Door { get; set; }
        public List<StaticDoor> AllDoors { get; } = new List<StaticDoor>();
        public GameObject Interior { get; set; }
        public List<AvatarSeat> Seats { get; } = new List<AvatarSeat>();
        // Kept out of mesh merging (animated or switched parts).
        public List<Transform> DontMerge { get; } = new List<Transform>();
        // Hinges of the front door leaves, swung by AnimateDoors.
        public List<Transform> DoorLeaves { get; } = new List<Transform>();

        float doorAngle;

        public string ClosedText => "Closed (open " + Hhmm(OpenFrom) + " - " + Hhmm(OpenTo) + ")";

        static string Hhmm(int t) => (t / 100).ToString("00") + ":" + (t % 100).ToString("00");

        // From a point local to the interior to the world.
        public Vector3 L(Vector3 local) => Origin + local;

        // A floor point, local x and z.
        public Vector3 L(float x, float z) => Origin + new Vector3(x, 0f, z);

        public bool IsOpenAt(int hhmm)
        {
            if (OpenFrom == OpenTo) return true;
            if (OpenFrom < OpenTo) return hhmm >= OpenFrom && hhmm < OpenTo;
            return hhmm >= OpenFrom || hhmm < OpenTo;
        }

        // A new scene: the old interior, doors and seats are gone.
        public void Reset()
        {
            GameBuilding = null;
            Door = null;
            AllDoors.Clear();
            if (Interior != null) UnityEngine.Object.Destroy(Interior);
            Interior = null;
            Seats.Clear();
            DontMerge.Clear();
            DoorLeaves.Clear();
            doorAngle = 0f;
        }

        // Swings the door leaves inwards (open) or back shut, 120 degrees a second. A leaf hinged
        // left of the centre line turns the other way from one hinged right of it.
        public void AnimateDoors(bool open)
        {
            float target = open ? 90f : 0f;
            if (Mathf.Approximately(doorAngle, target)) return;
            doorAngle = Mathf.MoveTowards(doorAngle, target, 120f * Time.deltaTime);
            foreach (Transform leaf in DoorLeaves)
                if (leaf != null)
                    leaf.localRotation = Quaternion.Euler(0f, leaf.localPosition.x < 0f ? -doorAngle : doorAngle, 0f);
        }
    }
}
