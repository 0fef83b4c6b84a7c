using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Product;
using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // A clubber who wants to buy a drug from the player.
    internal class ClubBuyer
    {
        public ClubPerson p;
        public Customer customer;
        public EDrugType want;
        public float nextAsk;
        // The "Sell ..." click zone on the clubber.
        public GameObject zone;
        public float until;
    }
}
