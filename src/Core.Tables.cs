/*
 * Declares the static data of the Core mod class: dialogue pools, price, quest and request tables,
 * drink recipes, outfit pools with spawn chances, colour palettes, animation clip file names and
 * fixed scene coordinates. These are followed by dictionaries and sets for clips, meshes,
 * textures, mouth positions and tuning values, which all start empty. Every field is static, so
 * all parts of the partial Core class share one copy for as long as the process runs. The
 * initialisers run once, top to bottom, when Core is first touched. A duplicate dictionary key or
 * any other throw there leaves the whole type unusable. Several tables line up by index or repeat
 * each other's literals, so an edit to one often needs a matching edit in another.
 */
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.Trash;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.AvatarFramework.Customization;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Graffiti;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.VoiceOver;
using Il2CppTMPro;
using MelonLoader;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SyroNor;

public partial class Core : MelonMod
{
    /// <summary>
    /// Four z values spaced 0.8 apart: 2.35, 3.15, 3.95, 4.75. Like every array in this class, the
    /// size is written out, so adding a value means changing the 4 as well, or the compiler rejects
    /// the initialiser. readonly only stops the field from being pointed at another array; the four
    /// elements can still be overwritten.
    /// </summary>
    private static readonly float[] StoolZ = new float[4] { 2.35f, 3.15f, 3.95f, 4.75f };

    /// <summary>
    /// Three deals priced 700, 1050 and 1750, which is 1, 1.5 and 2.5 times the cheapest. Each
    /// model path and height is repeated word for word at positions 0, 1 and 3 of GameBottles and
    /// GameBottleHeights. Position 2 there, the beer bottle with height 0.23, has no deal. Nothing
    /// links these literals, so changing a path or height here leaves the other two arrays as they
    /// were.
    /// </summary>
    private static readonly BottleDeal[] BottleDeals = new BottleDeal[3]
    {
        new BottleDeal
        {
            // itemId is a lowercase, joined form of the display name with punctuation dropped, so
            // "Ol' Man Jimmy's" sits beside "oldmanjimmys". The two are separate literals, and
            // renaming one does not rename the other.
            itemId = "oldmanjimmys",
            name = "Ol' Man Jimmy's",
            model = "decoration/oldmanjimmys/oldmanjimmys_",
            price = 700f,
            height = 0.29f
        },
        new BottleDeal
        {
            itemId = "chateaulapeepee",
            name = "Chateau La Peepee",
            model = "decoration/chateaulapeepee/chateaulapeepee_",
            price = 1050f,
            height = 0.31f
        },
        new BottleDeal
        {
            itemId = "brutdugloop",
            name = "Brut du Gloop",
            model = "decoration/brutdugloop/brutdugloop_stored",
            price = 1750f,
            height = 0.32f
        }
    };

    /// <summary>
    /// Five fixed lines with no {0} placeholder, so, unlike BudToCustomer, they read complete
    /// without any name supplied.
    /// </summary>
    private static readonly string[] BudAfterSale = new string[5] { "Pleasure doing business. Don't tell the liquor store.", "Good choice. It fell off a truck. A nice truck.", "That's the good stuff. Well, the stuff.", "Cheapest in town. Don't ask why.", "Enjoy. And if anyone asks, you paid full price." };

    /// <summary>
    /// Four asset paths. The beer bottle path contains a space ("beer bottle"), so any lookup must
    /// match it exactly as written. Two decoration paths end in an underscore and the other in
    /// "_stored"; these suffixes are part of the literal and not added anywhere in this class.
    /// </summary>
    private static readonly string[] GameBottles = new string[4]
    {
        "decoration/oldmanjimmys/oldmanjimmys_",
        "decoration/chateaulapeepee/chateaulapeepee_",
        "equippables/drinks/beer bottle/beerbottle_tp",
        "decoration/brutdugloop/brutdugloop_stored"
    };

    /// <summary>
    /// One height per GameBottles entry. The values at indices 0, 1 and 3 equal the BottleDeals
    /// heights of the bottles at those GameBottles positions, which shows the two arrays line up by
    /// index. They must therefore keep the same length and order: inserting a path without a height
    /// would shift every later pairing.
    /// </summary>
    private static readonly float[] GameBottleHeights = new float[4] { 0.29f, 0.31f, 0.23f, 0.32f };

    /// <summary>
    /// All twelve lines contain the {0} composite-format placeholder. With string.Format each {0}
    /// takes the first argument, so a call with "Gus" turns the third line into "That's your fourth
    /// 'last one', Gus.". A literal brace added to any line would need doubling as {{ or }} to
    /// avoid a FormatException.
    /// </summary>
    private static readonly string[] BudToCustomer = new string[12]
    {
        "{0}, I'm a bartender, not your therapist.",
        "{0}, you've told me that story three times. It got worse every time.",
        "That's your fourth 'last one', {0}.",
        "{0}, if you're gonna cry, tip first.",
        "Sure, {0}, put it on your tab. Your tab has its own tab now.",
        "{0}, the jukebox plays one song. It's not broken, it's a vibe.",
        "No, {0}, the star doesn't mean anything. It's a star.",
        "{0}, whatever you're selling in the bathroom - stop.",
        "{0}, your wife called. I said you're at church.",
        "Water? In MY bar, {0}? Get out. ...Fine, here.",
        "{0}, I'm cutting you off. From peanuts. You ate them all.",
        "{0}, that's not a business plan, that's a crime."
    };

    /// <summary>
    /// Six lines with no placeholder, addressed to whoever stands at the bar rather than to a named
    /// guest.
    /// </summary>
    private static readonly string[] BudToPlayer = new string[6] { "What'll it be? Don't say 'the usual', you don't have one.", "You look like someone who sells... vitamins.", "Cash only. Clean cash, preferably.", "If the cops ask, you were never here. Nobody is ever here.", "Rough day at the 'office'? I can smell the office from here.", "First drink's on the house. Joking. Nothing is on the house." };

    /// <summary>
    /// Six lines that mention no other person and hold no placeholder.
    /// </summary>
    private static readonly string[] BudAlone = new string[6] { "Another slow night at Bud's...", "Who keeps stealing the 8 ball?!", "I should've opened a car wash.", "If anyone asks, I didn't see anything. I never see anything.", "This glass is clean. Probably.", "One day I'll fix that sign outside. One day." };

    /// <summary>
    /// Three lines; the third one ties a price of two to a repeat play, but that number exists only
    /// in the text, not in any field.
    /// </summary>
    private static readonly string[] BudAboutMusic = new string[3] { "Finally, something new. Twenty years of the same song.", "Best dollar you spent all week.", "If you play this one again, I'm charging two." };

    /// <summary>
    /// Holds the same seven names as GuestLooks but in a different order. At equal indices the two
    /// arrays differ everywhere except index 2, where both hold "Frank". Reordering either array
    /// therefore changes which names pair up by position.
    /// </summary>
    private static readonly string[] BartenderLooks = new string[7] { "Hank", "Bruce", "Frank", "Jack", "Ray", "Keith", "Harold" };

    /// <summary>
    /// A reordering of BartenderLooks: index 0 is "Ray" here but "Hank" there, and "Hank" moves to
    /// index 6.
    /// </summary>
    private static readonly string[] GuestLooks = new string[7] { "Ray", "Jack", "Frank", "Keith", "Harold", "Bruce", "Hank" };

    /// <summary>
    /// Four lines, none with a placeholder.
    /// </summary>
    private static readonly string[] BudEmptyGlass = new string[4] { "Another one? I'm not your mother.", "Empty already? Respect.", "Glass goes back on the bar. Ha. Kidding, I'll get it.", "That's the spirit. Literally." };

    /// <summary>
    /// Three stakes, 10, 50 and 100, stored as floats; each step is a factor of 5 and then 2.
    /// </summary>
    private static readonly float[] Bets = new float[3] { 10f, 50f, 100f };

    /// <summary>
    /// The standard dartboard order, running clockwise from 20 at the top. Twenty sectors share the
    /// circle, so each spans 360 / 20 = 18 degrees. The order wraps: index 19 holds 5, which sits
    /// next to index 0, 20, on a real board.
    /// </summary>
    private static readonly int[] DartNumbers = new int[20]
    {
        20, 1, 18, 4, 13, 6, 10, 15, 2, 17,
        3, 19, 7, 16, 8, 11, 14, 9, 12, 5
    };

    /// <summary>
    /// Six points mirrored in both axes. The four corner points sit at x = ±0.905 and y = ±0.43.
    /// The two middle points sit at x = 0 and slightly further out, at y = ±0.435. The layout spans
    /// 1.81 across x and about 0.87 across y.
    /// </summary>
    private static readonly Vector2[] PocketMouths = new Vector2[6]
    {
        new Vector2(-0.905f, -0.43f),
        new Vector2(0f, -0.435f),
        new Vector2(0.905f, -0.43f),
        new Vector2(-0.905f, 0.43f),
        new Vector2(0f, 0.435f),
        new Vector2(0.905f, 0.43f)
    };

    /// <summary>
    /// Eight songs, each with exactly eight lines, as every lines array is declared new string[8].
    /// A verse of a different length would need its size changed too.
    /// </summary>
    private static readonly KaraokeSong[] Songs = new KaraokeSong[8]
    {
        new KaraokeSong
        {
            // parodyOf embeds double quotes through \" escapes, so the stored string starts with a
            // quote character.
            title = "Like a Rolling Joint",
            parodyOf = "\"Like a Rolling Stone\" - Bob Dylan (1965)",
            lines = new string[8]
            {
                "I had a job, a car, a tie, a boss who yelled all day,",
                "now I sell green in Northtown and the cops just look away,",
                "my mama calls, I don't pick up, she thinks I'm selling cars,",
                "I'm selling something greener, mama, out behind Bud's Bar!",
                "Well how 'bout that? (how 'bout that?)",
                "No tie at all, no boss to call,",
                "just a rolling joint...",
                "rolling on and on and ON!"
            }
        },
        new KaraokeSong
        {
            title = "Imagine (No Cops in Meldanix)",
            parodyOf = "\"Imagine\" - John Lennon (1971)",
            lines = new string[8]
            {
                "Close your eyes and picture Westville on a Sunday,",
                "no sirens and no checkpoints, just a lazy getaway,",
                "every dealer smiling, every customer is kind,",
                "every baggie weighed out honest, every bill the proper kind...",
                "Bud says I'm just drunk, man,",
                "but I swear that I can see",
                "a Meldanix Point where nobody",
                "is chasing after meeee..."
            }
        },
        new KaraokeSong
        {
            title = "Lucy in the Sky with Dealers",
            parodyOf = "\"Lucy in the Sky with Diamonds\" - The Beatles (1967)",
            lines = new string[8]
            {
                "Lucy bought a sample down at the docks,",
                "now she's talking to the seagulls and a pair of socks,",
                "the streetlights are singing in pink and in green,",
                "she swears the mailbox is the queen...",
                "Lucy in the sky with dealers!",
                "Lucy in the sky with dealers!",
                "Lucy in the sky with dealers!",
                "Ahhhhh... somebody call her mom."
            }
        },
        new KaraokeSong
        {
            title = "Cuke-aine",
            parodyOf = "\"Cocaine\" - Eric Clapton (1977)",
            lines = new string[8]
            {
                "Woke up at noon with nothing to do,",
                "grabbed me a can of that sweet green brew,",
                "heart's going fast like a runaway train...",
                "CUKE-AINE! (it's just an energy drink, officer)",
                "Two cans for breakfast, three cans for lunch,",
                "my hands are shaking and I've got a hunch,",
                "the doctor said stop or you'll pop a vein...",
                "CUKE-AINE!"
            }
        },
        new KaraokeSong
        {
            title = "Purple Haze over Westville",
            parodyOf = "\"Purple Haze\" - The Jimi Hendrix Experience (1967)",
            lines = new string[8]
            {
                "Purple smoke all over Westville,",
                "the neighbors call the HOA,",
                "grandma's dancing on the mailbox,",
                "the cat's been staring at me all day...",
                "Is it Tuesday? Is it Christmas?",
                "Whoa, what did Benji put in this?",
                "Purple haaaze...",
                "...over Westville!"
            }
        },
        new KaraokeSong
        {
            title = "Can't Feel My Legs",
            parodyOf = "\"Can't Feel My Face\" - The Weeknd (2015)",
            lines = new string[8]
            {
                "Sat down at Bud's around a quarter past nine,",
                "had one Puszczalska, said I'm doing fine,",
                "had another and another, now the floor is my friend,",
                "I can't feel my legs and I don't know where they end!",
                "Bud, call me a taxi! Bud, call my mom!",
                "Bud, call anyone, I think my feet are gone!",
                "I can't feel my legs... (ooh)",
                "...but the bar stool loves me back!"
            }
        },
        new KaraokeSong
        {
            title = "Heroine of Meldanix Point",
            parodyOf = "\"Heroin\" - The Velvet Underground (1967)",
            lines = new string[8]
            {
                "She runs the corner by the laundromat,",
                "she never misses and she never got caught,",
                "the cops all know her and they tip their hat,",
                "she knows the price of everything you bought...",
                "Oh, she's my heroine,",
                "the heroine of Meldanix Point,",
                "she sold my uncle his very first... sandwich,",
                "oh, she's my heroine!"
            }
        },
        new KaraokeSong
        {
            title = "Sweet Leaf (Bud's Version)",
            parodyOf = "\"Sweet Leaf\" - Black Sabbath (1971)",
            lines = new string[8]
            {
                "Bud found a plant growing out by the bins,",
                "he waters it daily, forgives all its sins,",
                "now it's six feet tall and it talks in its sleep,",
                "Bud calls it Gary, says Gary's a keep...",
                "Oh, sweet leaf! (GARY!)",
                "Grow for me, sweet leaf,",
                "Bud's not a farmer, he's just a believer,",
                "sweet leaf... don't tell the cops!"
            }
        }
    };

    /// <summary>
    /// Nine EVOLineType values. Songs has eight entries, so the two arrays do not match by count.
    /// </summary>
    private static readonly EVOLineType[] SingSounds = new EVOLineType[9]
    {
        EVOLineType.Dism_Effort,
        EVOLineType.DemandPay_High,
        EVOLineType.ForcingTarget_EndEncounter,
        EVOLineType.BattleOutcome_Justified_1,
        EVOLineType.Surrender,
        EVOLineType.EncounterOutcome_SecondChanceGranted,
        EVOLineType.Realization,
        EVOLineType.Dism_Acknowledge,
        EVOLineType.IndirectThreat
    };

    /// <summary>
    /// Six crowd lines with no placeholder.
    /// </summary>
    private static readonly string[] Cheers = new string[6] { "WOOO!", "Encore!", "My ears... ENCORE!", "Somebody stop him! ...No, keep going!", "Best night of my life!", "Is that singing?" };

    /// <summary>
    /// Five quests with rewards of 50, 100, 100, 100 and 0; the last pays nothing in this table.
    /// Its done line promises further talk instead.
    /// </summary>
    private static readonly BudQuest[] BudQuests = new BudQuest[5]
    {
        new BudQuest
        {
            // The counts in need and ask, such as 6 cans, 3 deals and 5 packs, exist only inside
            // the strings. BudQuest here has no numeric field for them, so editing the text
            // changes no stored number.
            title = "Fridge Run",
            reward = 50f,
            need = "Bring Bud 6 cans of Cuke",
            ask = "My fridge is empty and the delivery guy got arrested. Bring me 6 cans of Cuke, will ya?",
            done = "Ice cold. You're alright, kid."
        },
        new BudQuest
        {
            title = "Good for Business",
            reward = 100f,
            need = "Make 3 deals with customers sitting in the bar",
            ask = "My regulars are bored. Make 3 deals right here in the bar. I didn't say that. I don't know what you sell.",
            done = "Three happy customers. They even tipped ME. Weird."
        },
        new BudQuest
        {
            title = "Darts Night",
            reward = 100f,
            need = "Win a game of darts (any bet)",
            ask = "Some guy's been bragging he's the best darts player in Northtown. Go beat somebody at darts.",
            done = "Ha! He's gonna cry into his beer."
        },
        new BudQuest
        {
            title = "Pool Shark",
            reward = 100f,
            need = "Win a pool trick shot challenge",
            ask = "Nobody plays pool anymore. Win a trick shot challenge, show 'em how it's done.",
            done = "Smooth. Real smooth."
        },
        new BudQuest
        {
            title = "For My Back",
            reward = 0f,
            need = "Bring Bud 5 packs of any of your product",
            ask = "My back's killing me. Bring me 5 packs of whatever you 'grow'. Medical reasons.",
            done = "Ahhh. My back feels better already. Listen... come talk to me. Business stuff."
        }
    };

    /// <summary>
    /// Ten requests. qty times unitPrice ranges from 4 (one mouth wash at 4) to 18 (three energy
    /// drinks at 6). For example, the bananas give 3 × 2 = 6. Every story holds {0}, and the motor
    /// oil story uses it twice, so string.Format fills both places with the same first argument.
    /// </summary>
    private static readonly RequestDef[] RequestDefs = new RequestDef[10]
    {
        new RequestDef
        {
            // item and itemName are independent literals. "mouthwash" pairs with "Mouth Wash" and
            // "flumedicine" with "Flu Medicine", so the display name cannot be rebuilt from the id
            // by capitalising it.
            item = "banana",
            itemName = "Banana",
            qty = 3,
            unitPrice = 2f,
            story = "{0} started a potassium diet. Don't ask."
        },
        new RequestDef
        {
            item = "cuke",
            itemName = "Cuke",
            qty = 4,
            unitPrice = 2f,
            story = "{0} says Cuke is the only thing keeping them alive. Sad, but true."
        },
        new RequestDef
        {
            item = "flumedicine",
            itemName = "Flu Medicine",
            qty = 2,
            unitPrice = 5f,
            story = "{0} has 'the flu'. Every Monday. Funny how that works."
        },
        new RequestDef
        {
            item = "motoroil",
            itemName = "Motor Oil",
            qty = 2,
            unitPrice = 6f,
            story = "{0}'s truck drinks more than {0} does. Almost."
        },
        new RequestDef
        {
            item = "horsesemen",
            itemName = "Horse Semen",
            qty = 1,
            unitPrice = 9f,
            story = "{0} won't say what it's for. I don't want to know."
        },
        new RequestDef
        {
            item = "donut",
            itemName = "Donut",
            qty = 3,
            unitPrice = 3f,
            story = "{0} promised the boys donuts. And forgot. Again."
        },
        new RequestDef
        {
            item = "paracetamol",
            itemName = "Paracetamol",
            qty = 2,
            unitPrice = 3f,
            story = "{0} has a hangover. From my bar. Least we can do."
        },
        new RequestDef
        {
            item = "energydrink",
            itemName = "Energy Drink",
            qty = 3,
            unitPrice = 6f,
            story = "{0} has a night shift. And a morning shift. And a problem."
        },
        new RequestDef
        {
            item = "chili",
            itemName = "Chili",
            qty = 2,
            unitPrice = 7f,
            story = "{0} entered a chili cook-off. With store-bought chilies. Classy."
        },
        new RequestDef
        {
            item = "mouthwash",
            itemName = "Mouth Wash",
            qty = 1,
            unitPrice = 4f,
            story = "Honestly? {0} needs this. Everybody agrees. Nobody tells them."
        }
    };

    /// <summary>
    /// Six names; several contain spaces or a hyphen ("Two-Tooth Terry"), and they hold no
    /// placeholder.
    /// </summary>
    private static readonly string[] RegularNames = new string[6] { "Old Mick", "Doris", "Big Lenny", "Two-Tooth Terry", "Rhonda", "Gus" };

    /// <summary>
    /// Five positive reactions, paired by name with the four in SongHates; the two arrays differ in
    /// length.
    /// </summary>
    private static readonly string[] SongLikes = new string[5] { "Ohh, I love this one!", "Now THAT's music.", "Turn it up, Bud!", "This takes me back...", "Finally, a banger." };

    /// <summary>
    /// Four negative reactions, one fewer than SongLikes.
    /// </summary>
    private static readonly string[] SongHates = new string[4] { "Who picked this?", "My ears...", "Boo! Play the other one.", "Is this a funeral?" };

    /// <summary>
    /// Only Prep.Bottle entries set bottle; Beer and Shaker drinks keep the default. Both whiskies
    /// use bottle 10. The cola sets alcohol to 0 and the shot uses 1.2; the others keep
    /// DrinkDef's default.
    /// </summary>
    private static readonly DrinkDef[] Drinks = new DrinkDef[10]
    {
        new DrinkDef
        {
            // Prices in Drinks run from 3 (the cola) to 14 (Pornstar Martini). The bottle numbers
            // used are 0, 2, 4, 5, 10 and 11, so they cannot be positions in the four-entry
            // GameBottles. The three-argument Unity Color constructor sets the colour's own alpha
            // to 1; the separate alpha field is another value.
            name = "A Cold One",
            price = 5f,
            prep = Prep.Beer,
            glass = GlassType.Mug,
            liquid = new Color(0.92f, 0.59f, 0.1f),
            line = "There you go. Don't spill it, it's cheaper than the floor."
        },
        new DrinkDef
        {
            name = "Whisky for Alcoholics Who Pretend Dry Whisky Is Tasty",
            price = 8f,
            prep = Prep.Bottle,
            bottle = 10,
            glass = GlassType.Rocks,
            liquid = new Color(0.8f, 0.45f, 0.12f),
            line = "Neat. Like your life. Not."
        },
        new DrinkDef
        {
            name = "Whisky & Cola, Hold the Judgment",
            price = 9f,
            prep = Prep.Bottle,
            bottle = 10,
            glass = GlassType.Highball,
            liquid = new Color(0.35f, 0.16f, 0.07f),
            ice = true,
            straw = true,
            line = "No judgment. Okay, a little judgment."
        },
        new DrinkDef
        {
            name = "Fuck It! Martini",
            price = 12f,
            prep = Prep.Shaker,
            glass = GlassType.Martini,
            liquid = new Color(0.9f, 0.93f, 0.88f),
            alpha = 0.35f,
            olive = true,
            line = "Fuck it. Cheers."
        },
        new DrinkDef
        {
            name = "Pornstar Martini",
            price = 14f,
            prep = Prep.Shaker,
            glass = GlassType.Coupe,
            liquid = new Color(1f, 0.66f, 0.18f),
            passionFruit = true,
            line = "Your Pornstar Martini. Don't make it weird."
        },
        new DrinkDef
        {
            name = "High Russian",
            price = 12f,
            prep = Prep.Bottle,
            bottle = 4,
            glass = GlassType.Rocks,
            liquid = new Color(0.92f, 0.86f, 0.76f),
            alpha = 0.95f,
            ice = true,
            coffeeLayer = true,
            line = "High Russian. The dude abides. Whoever that is."
        },
        new DrinkDef
        {
            name = "Sake It Till You Make It",
            price = 10f,
            prep = Prep.Bottle,
            bottle = 11,
            glass = GlassType.SakeCup,
            liquid = new Color(0.95f, 0.95f, 0.9f),
            alpha = 0.4f,
            line = "Kanpai. That's all the Japanese I know."
        },
        new DrinkDef
        {
            name = "Cuba Libre (Bud's Never Been to Cuba)",
            price = 10f,
            prep = Prep.Bottle,
            bottle = 2,
            glass = GlassType.Highball,
            liquid = new Color(0.25f, 0.1f, 0.05f),
            ice = true,
            lime = true,
            line = "Viva la... whatever. Enjoy."
        },
        new DrinkDef
        {
            name = "Just a Cola (Designated Driver)",
            price = 3f,
            prep = Prep.Bottle,
            bottle = 5,
            glass = GlassType.Highball,
            liquid = new Color(0.22f, 0.09f, 0.04f),
            ice = true,
            straw = true,
            alcohol = 0f,
            line = "A cola. Living on the edge, huh?"
        },
        new DrinkDef
        {
            name = "Puszczalska Shot (\"The Easy One\")",
            price = 4f,
            prep = Prep.Bottle,
            bottle = 0,
            glass = GlassType.Shot,
            liquid = new Color(0.9f, 0.93f, 0.72f),
            alpha = 0.45f,
            alcohol = 1.2f,
            line = "Na zdrowie! That's Polish for 'don't puke on my bar'."
        }
    };

    /// <summary>
    /// Unlike KneelAltar, this position and the three after it are static but not readonly, so any
    /// code in Core can reassign them at runtime. BudHome and MixSpot differ by only 0.05 in x and
    /// 0.2 in z.
    /// </summary>
    private static Vector3 BudHome = new Vector3(2.1f, 0f, 4.3f);

    /// <summary>
    /// Shares z = 4.5 with MixGlass; both keep y at 0.
    /// </summary>
    private static Vector3 MixSpot = new Vector3(2.15f, 0f, 4.5f);

    /// <summary>
    /// Same z as MixSpot, 0.49 lower in x and lifted to y = 1.105. It is the only one of these four
    /// positions, together with BottleShelf, with a height above zero.
    /// </summary>
    private static Vector3 MixGlass = new Vector3(1.66f, 1.105f, 4.5f);

    /// <summary>
    /// Sits at y = 0.98, just below MixGlass's 1.105, and at z = 3.75, 0.75 short of MixSpot.
    /// </summary>
    private static Vector3 BottleShelf = new Vector3(2.6f, 0.98f, 3.75f);

    /// <summary>
    /// Six lines with no placeholder.
    /// </summary>
    private static readonly string[] BudChat = new string[6] { "Weather? Cloudy with a chance of cops.", "I've been running this bar since '87. The sign's been broken since '88.", "My cousin says crime doesn't pay. My cousin drives a bus.", "You hear about the guy selling stuff out of a car wash? Genius.", "Somebody sprayed 'rule 3 is a lie' in the toilet. Rule 3 is NOT a lie.", "This town has two kinds of people. Customers and people standing in my doorway letting the cold in." };

    /// <summary>
    /// Five lines; the asterisk-wrapped ones are stored with their asterisks as literal characters.
    /// </summary>
    private static readonly string[] VomitWords = new string[5] { "*hurrrk*", "*BLEUGHHH*", "Never... again...", "Why is the floor moving?", "Puszczalska... you betrayed me..." };

    /// <summary>
    /// Entries 0 and 2 hold {0} but entry 1 does not. string.Format ignores an argument with no
    /// matching placeholder, so all three can take the same name argument without error.
    /// </summary>
    private static readonly string[] BudVomitLines = new string[3] { "Not on my floor, {0}! The toilet's THAT way!", "There goes another one. Puszczalska: undefeated.", "{0}, if you miss the bowl, you're cleaning it." };

    /// <summary>
    /// Three lines written in the second person, with no placeholder.
    /// </summary>
    private static readonly string[] PlayerVomitTexts = new string[3] { "You hug the toilet like an old friend. Puszczalska wins again.", "The graffiti on the wall says 'NEVER AGAIN'. You agree.", "Bud can hear you from the bar. Everybody can hear you from the bar." };

    /// <summary>
    /// readonly, unlike BudHome, so this field cannot be reassigned after initialisation.
    /// KneelChapel lies 5.9 along x and 1.75 along z from it, about 6.15 apart on the floor (sqrt
    /// of 5.9² + 1.75²).
    /// </summary>
    private static readonly Vector3 KneelAltar = new Vector3(0f, 0f, 12.35f);

    private static readonly Vector3 KneelChapel = new Vector3(-5.9f, 0f, 10.6f);

    /// <summary>
    /// Fifteen lines with no placeholder.
    /// </summary>
    private static readonly string[] VisitorPrayers = new string[15]
    {
        "Lord, let the gas prices go down. Amen.",
        "Please don't let my wife find out about the casino.",
        "Bless this town... except whoever keeps stealing my newspaper.",
        "Give me strength to resist the 'free samples' on the corner.",
        "Forgive me, Father, for I have jaywalked. Twice.",
        "If the bus comes on time just once, I'll believe in miracles.",
        "Please let the new kid in town be a nice person. They seem... busy.",
        "Bless my cat, my car and my questionable life choices.",
        "Grant me patience with my neighbour's leaf blower.",
        "I'll stop buying those 'special' cookies. Starting next week.",
        "Let tomorrow be a better day. Or at least a less weird one.",
        "Thank you for the rain. My lawn says thanks too.",
        "Lord, why does everyone in this town smell like plants?",
        "Please make my landlord forget about this month's rent.",
        "Protect me from the cops... I mean, from sin. Same thing."
    };

    /// <summary>
    /// Eight lines; WaitingLines and FinallyLines each hold three.
    /// </summary>
    private static readonly string[] ImpatientLines = new string[8] { "I've been waiting for this drink since yesterday.", "I ordered when this song was still new.", "At this point the drink owes ME money.", "Is he growing the lemons himself?", "My drink and I are in a long-distance relationship.", "I've aged three years at this bar. Look at me.", "Any minute now. Any. Minute. Now.", "I'll just sit here. Thirsty. Forever." };

    private static readonly string[] WaitingLines = new string[3] { "Still waiting on mine...", "Did he forget me?", "Mine's coming. Probably." };

    private static readonly string[] FinallyLines = new string[3] { "FINALLY.", "It's here! It's real!", "Worth the wait. Barely." };

    /// <summary>
    /// Five lines, none with a placeholder.
    /// </summary>
    private static readonly string[] BegLines = new string[5] { "Hey. HEY. You. Please. I need something. Anything.", "I'll pay double. Triple! Okay, double.", "Come on, help a friend out. We're friends now.", "Please please please please please.", "I can't dance sober. Look at me. LOOK at me." };

    /// <summary>
    /// The # is a literal character and only {0} is replaced, so formatting with 7 gives "Ticket
    /// #7" and "#7". All three lines carry the placeholder.
    /// </summary>
    private static readonly string[] CloakCoatIn = new string[3] { "Ooh, nice coat. Ticket #{0}. It'll be safe here. Safer than you, anyway.", "#{0}. I'll hang it next to the one that's been here since 2019.", "Coat's in good hands. Ticket #{0}." };

    /// <summary>
    /// Four clip file names sharing the "anim_" prefix and "_mx.txt" suffix. PlayerDanceClips
    /// repeats the first three of them but not "anim_dance4_mx.txt".
    /// </summary>
    private static readonly string[] HyDanceClips = new string[4] { "anim_dance1_mx.txt", "anim_dance2_mx.txt", "anim_dance3_mx.txt", "anim_dance4_mx.txt" };

    /// <summary>
    /// Two clip names, both repeated at the end of PlayerDanceClips.
    /// </summary>
    private static readonly string[] HyBboyClips = new string[2] { "anim_bboy1_mx.txt", "anim_bboy2_mx.txt" };

    /// <summary>
    /// Four clip names with a "tk_" infix; none of them appears in PlayerDanceClips.
    /// </summary>
    private static readonly string[] HyTechnoBeatClips = new string[4] { "anim_tk_fist_mx.txt", "anim_tk_runman_mx.txt", "anim_tk_cheer_mx.txt", "anim_tk_shuffle_mx.txt" };

    /// <summary>
    /// Every line holds {0}, as in CloakCoatIn. ArrivalCloakLines instead writes the number 17 into
    /// its text.
    /// </summary>
    private static readonly string[] CloakIn = new string[3] { "Ticket #{0}. Don't lose it, I stop remembering faces after 2 AM.", "#{0}. Whatever's in the pockets is your business, not mine.", "Number {0}. If you come back at 7 AM crying, I still need the ticket." };

    /// <summary>
    /// Three lines with no placeholder.
    /// </summary>
    private static readonly string[] CloakOut = new string[3] { "Here you go. It smells like the smoking room now. Everything does.", "Leaving already? The DJ hasn't even played the good one yet.", "One coat. Plus, apparently, a lighter that isn't yours. Have a good night." };

    /// <summary>
    /// Five z values spaced 1.4 apart, from 8 to 13.6.
    /// </summary>
    private static readonly float[] ClubStoolZ = new float[5] { 8f, 9.4f, 10.8f, 12.2f, 13.6f };

    /// <summary>
    /// Six specials. None sets prep or bottle, so each keeps DrinkDef's default for both. Prices
    /// run from 0 (the water) to 14. Kontrollverlust's alcohol of 1.6 is the highest value set
    /// anywhere in this class; the water sets it to 0.
    /// </summary>
    private static readonly DrinkDef[] ClubSpecials = new DrinkDef[6]
    {
        new DrinkDef
        {
            // The shot's strength is 1.2, the same value as the Puszczalska shot in
            // Drinks.
            name = "Strobe Shot",
            price = 5f,
            glass = GlassType.Shot,
            liquid = new Color(0.45f, 1f, 0.3f),
            alpha = 0.7f,
            alcohol = 1.2f,
            line = "Down in one. That's the rule."
        },
        new DrinkDef
        {
            name = "Techno Tonic",
            price = 10f,
            glass = GlassType.Highball,
            liquid = new Color(0.88f, 0.95f, 0.97f),
            alpha = 0.3f,
            ice = true,
            lime = true,
            line = "Gin, tonic, 140 BPM. Enjoy."
        },
        new DrinkDef
        {
            name = "Kontrollverlust (house special)",
            price = 14f,
            glass = GlassType.Coupe,
            liquid = new Color(1f, 0.25f, 0.6f),
            alpha = 0.8f,
            cherry = true,
            alcohol = 1.6f,
            line = "The house special. The name is a warning."
        },
        new DrinkDef
        {
            name = "Sleep Is Optional",
            price = 11f,
            glass = GlassType.Highball,
            liquid = new Color(0.95f, 0.85f, 0.2f),
            alpha = 0.75f,
            ice = true,
            straw = true,
            alcohol = 1.2f,
            line = "Vodka and energy drink. See you at sunrise."
        },
        new DrinkDef
        {
            name = "Afterhours Espresso Martini",
            price = 13f,
            glass = GlassType.Martini,
            liquid = new Color(0.2f, 0.11f, 0.06f),
            alpha = 0.95f,
            line = "Coffee for people who aren't going to bed."
        },
        new DrinkDef
        {
            name = "Water (free)",
            price = 0f,
            glass = GlassType.Highball,
            liquid = new Color(0.85f, 0.93f, 1f),
            alpha = 0.25f,
            ice = true,
            alcohol = 0f,
            line = "Water's free. Drink it. I mean it."
        }
    };

    /// <summary>
    /// Two lines with no placeholder.
    /// </summary>
    private static readonly string[] ClubNoCashLines = new string[2] { "No cash, no drink. Card machine's broken. Forever.", "That's not enough, sweetie." };

    /// <summary>
    /// Twelve colours, the same count as ClubGlass. Element i of one can therefore be read beside
    /// element i of the other without running past either end.
    /// </summary>
    private static readonly Color[] ClubLiquids = new Color[12]
    {
        new Color(0.75f, 0.42f, 0.12f),
        new Color(0.93f, 0.95f, 0.97f),
        new Color(0.32f, 0.16f, 0.06f),
        new Color(0.88f, 0.95f, 0.92f),
        new Color(0.95f, 0.93f, 0.85f),
        new Color(0.98f, 0.62f, 0.15f),
        new Color(0.88f, 0.8f, 0.68f),
        new Color(0.85f, 0.15f, 0.12f),
        new Color(0.8f, 0.52f, 0.18f),
        new Color(0.18f, 0.1f, 0.06f),
        new Color(0.9f, 0.96f, 1f),
        new Color(0.15f, 0.45f, 0.95f)
    };

    /// <summary>
    /// Twelve tints, matching ClubLiquids in length; some are dark, such as (0.25, 0.2, 0.18) at
    /// index 9.
    /// </summary>
    private static readonly Color[] ClubGlass = new Color[12]
    {
        new Color(0.95f, 0.9f, 0.8f),
        new Color(0.92f, 0.96f, 1f),
        new Color(0.55f, 0.35f, 0.2f),
        new Color(0.75f, 0.9f, 0.8f),
        new Color(0.95f, 0.95f, 0.92f),
        new Color(0.98f, 0.9f, 0.8f),
        new Color(0.3f, 0.15f, 0.15f),
        new Color(0.95f, 0.85f, 0.85f),
        new Color(0.9f, 0.85f, 0.75f),
        new Color(0.25f, 0.2f, 0.18f),
        new Color(0.85f, 0.95f, 1f),
        new Color(0.85f, 0.9f, 1f)
    };

    /// <summary>
    /// Six saturated colours. The first two are identical to the first two of RaveColors, but the
    /// literals are written twice, so a change to one does not carry over.
    /// </summary>
    private static readonly Color[] ClubPalette = new Color[6]
    {
        new Color(1f, 0.15f, 0.65f),
        new Color(0.15f, 0.9f, 1f),
        new Color(0.6f, 0.3f, 1f),
        new Color(0.45f, 1f, 0.3f),
        new Color(1f, 0.55f, 0.1f),
        new Color(0.2f, 0.3f, 1f)
    };

    /// <summary>
    /// Five lines, none with a placeholder.
    /// </summary>
    private static readonly string[] SmokeGive = new string[5] { "Sure. Here.", "Last one. Don't tell anyone.", "Only 'cause I like your vibe.", "Take it. I'm quitting anyway. Again.", "Here. Light's on me too." };

    /// <summary>
    /// Four drug types aligned by index with BuyerWeights, so Cocaine pairs with 0.4 and Marijuana
    /// with the final 0.15.
    /// </summary>
    private static readonly EDrugType[] BuyerDrugs = new EDrugType[4]
    {
        EDrugType.Cocaine,
        EDrugType.Methamphetamine,
        EDrugType.Shrooms,
        EDrugType.Marijuana
    };

    /// <summary>
    /// The four weights add up to exactly 1.0. Their running totals are 0.4, 0.7, 0.85 and 1.0.
    /// Adding a drug to BuyerDrugs without a weight here, or the reverse, breaks the index pairing.
    /// </summary>
    private static readonly float[] BuyerWeights = new float[4] { 0.4f, 0.3f, 0.15f, 0.15f };

    /// <summary>
    /// Every line holds {0}; the same holds for the three BuyerWaits lines.
    /// </summary>
    private static readonly string[] BuyerAsks = new string[5] { "Psst... got any {0}?", "Hey. You holding? I need {0}.", "Somebody said you've got {0}...", "Psst. {0}? Just a little.", "You look like you know where the {0} is." };

    private static readonly string[] BuyerWaits = new string[3] { "Over here! The {0}?", "Still need that {0}...", "Psst! {0}!" };

    /// <summary>
    /// Five lines; this array and the three that follow hold no placeholder.
    /// </summary>
    private static readonly string[] BuyerThanks = new string[5] { "You're a legend.", "Night saved.", "Pleasure doing business.", "Don't tell the bouncer.", "See you at 4 AM." };

    private static readonly string[] BuyerGivesUp = new string[3] { "Forget it.", "Never mind, found someone.", "Ugh. Fine." };

    private static readonly string[] BuyerTooPricey = new string[3] { "For THAT much? I'm high, not stupid.", "Bro. That's my rent.", "Nope. Way too much." };

    private static readonly string[] BuyerCancel = new string[3] { "Okay... maybe later.", "You're a tease.", "Fine, keep it." };

    /// <summary>
    /// Fifteen right-hand finger bones: index, middle, ring, little, then thumb. Each finger is
    /// listed proximal, intermediate, distal, so the bones of finger f are at indices 3f to 3f + 2.
    /// </summary>
    private static readonly HumanBodyBones[] RightGripBones = new HumanBodyBones[15]
    {
        HumanBodyBones.RightIndexProximal,
        HumanBodyBones.RightIndexIntermediate,
        HumanBodyBones.RightIndexDistal,
        HumanBodyBones.RightMiddleProximal,
        HumanBodyBones.RightMiddleIntermediate,
        HumanBodyBones.RightMiddleDistal,
        HumanBodyBones.RightRingProximal,
        HumanBodyBones.RightRingIntermediate,
        HumanBodyBones.RightRingDistal,
        HumanBodyBones.RightLittleProximal,
        HumanBodyBones.RightLittleIntermediate,
        HumanBodyBones.RightLittleDistal,
        HumanBodyBones.RightThumbProximal,
        HumanBodyBones.RightThumbIntermediate,
        HumanBodyBones.RightThumbDistal
    };

    /// <summary>
    /// Each value is the midpoint of two neighbouring ClubStoolZ values, for example (8 + 9.4) / 2
    /// = 8.7. Five stools give four gaps, hence four values, also spaced 1.4 apart.
    /// </summary>
    private static readonly float[] BarStandZ = new float[4] { 8.7f, 10.1f, 11.5f, 12.9f };

    /// <summary>
    /// "Number 17" is fixed text, not a {0} placeholder, so this line always names 17.
    /// </summary>
    private static readonly string[] ArrivalCloakLines = new string[4] { "Jacket? Two bucks.", "Number 17. Don't lose it.", "Next!", "Nice coat. It stays here." };

    /// <summary>
    /// MenOutside and MenInside share the x 9.1 and differ only in z, 6.15 against 4.3,
    /// which is 1.85 apart.
    /// </summary>
    private static Vector3 MenOutside = new Vector3(9.1f, 0f, 6.15f);

    private static Vector3 MenInside = new Vector3(9.1f, 0f, 4.3f);

    /// <summary>
    /// Mutable like MenOutside. It sits 1.3 lower in x than the two doorway points and 1.15 short
    /// of MenInside in z.
    /// </summary>
    private static Vector3 MenSink = new Vector3(7.8f, 0f, 3.15f);

    /// <summary>
    /// Two z values 0.95 apart.
    /// </summary>
    private static readonly float[] UrinalZ = new float[2] { 2.45f, 3.4f };

    /// <summary>
    /// Parsing or formatting with the invariant culture keeps '.' as the decimal separator whatever
    /// the machine's locale. 1.5 therefore stays "1.5" rather than "1,5".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Twenty-three names in alphabetical order with internal capitals such as "BowlCut". String
    /// comparison in .NET collections and equality is case-sensitive by default, so "Bowlcut" would
    /// not match.
    /// </summary>
    private static readonly string[] GameHairNames = new string[23]
    {
        "Afro", "Balding", "BowlCut", "Bun", "BuzzCut", "CloseBuzzCut", "DoubleTopKnot", "Franklin", "FringePonytail", "HighBun",
        "LongCurly", "LongSlicked", "LowBun", "MessyBob", "MidFringe", "Mohawk", "Monk", "Peaked", "Receding", "ShoulderLength",
        "SidePartBob", "Spiky", "Tony"
    };

    /// <summary>
    /// Seven colours. The last, (0.95, 0.95, 0.98), is near white rather than a saturated hue.
    /// </summary>
    private static readonly Color[] NeonHair = new Color[7]
    {
        new Color(0.2f, 1f, 0.25f),
        new Color(1f, 0.1f, 0.6f),
        new Color(0.1f, 0.85f, 1f),
        new Color(0.65f, 0.2f, 1f),
        new Color(1f, 0.55f, 0.05f),
        new Color(1f, 0.95f, 0.2f),
        new Color(0.95f, 0.95f, 0.98f)
    };

    /// <summary>
    /// internal and not readonly, so any code in the assembly can move it at runtime.
    /// </summary>
    internal static Vector3 ClubWorldCenter = new Vector3(-52f, -4.1f, 157f);

    /// <summary>
    /// Three mutable static strings that start as "" rather than null. Being static, they hold one
    /// value shared by all of Core.
    /// </summary>
    private static string crumb = "";
    private static string crumbPrev = "";
    private static string crumbPerson = "";

    /// <summary>
    /// Keyed by int and private. voxClipsDe has the same shape but is internal. The Dictionary
    /// indexer throws KeyNotFoundException for an absent key, while TryGetValue returns false.
    /// </summary>
    private static Dictionary<int, AudioClip> voxClips = new Dictionary<int, AudioClip>();

    internal static Dictionary<int, AudioClip> voxClipsDe = new Dictionary<int, AudioClip>();

    /// <summary>
    /// A static field rather than a const, so it can be switched at runtime; it starts false.
    /// </summary>
    private static bool ClubAlwaysFull = false;

    /// <summary>
    /// Both dictionaries use string keys with the default ordinal, case-sensitive comparer.
    /// </summary>
    private static Dictionary<string, bool[]> clipMasks = new Dictionary<string, bool[]>();

    private static Dictionary<string, AnimationClip> clubClips = new Dictionary<string, AnimationClip>();

    /// <summary>
    /// Five dark colours whose channels stay at or below 0.3.
    /// </summary>
    private static readonly Color[] AltColors = new Color[5]
    {
        new Color(0.04f, 0.04f, 0.05f),
        new Color(0.1f, 0.1f, 0.11f),
        new Color(0.16f, 0.05f, 0.22f),
        new Color(0.3f, 0.02f, 0.06f),
        new Color(0.06f, 0.06f, 0.07f)
    };

    /// <summary>
    /// Five colours; unlike AltColors, this set includes one light shade, (0.88, 0.88, 0.9).
    /// </summary>
    private static readonly Color[] ElegantColors = new Color[5]
    {
        new Color(0.03f, 0.03f, 0.04f),
        new Color(0.05f, 0.07f, 0.18f),
        new Color(0.88f, 0.88f, 0.9f),
        new Color(0.35f, 0.05f, 0.1f),
        new Color(0.2f, 0.2f, 0.22f)
    };

    /// <summary>
    /// Seven colours: five saturated hues plus near white and near black.
    /// </summary>
    private static readonly Color[] RaveColors = new Color[7]
    {
        new Color(1f, 0.15f, 0.65f),
        new Color(0.15f, 0.9f, 1f),
        new Color(0.55f, 1f, 0.15f),
        new Color(1f, 0.55f, 0.1f),
        new Color(0.6f, 0.25f, 1f),
        new Color(0.95f, 0.95f, 0.95f),
        new Color(0.05f, 0.05f, 0.06f)
    };

    /// <summary>
    /// Two near-black colours that differ by only 0.02 in each channel.
    /// </summary>
    private static readonly Color[] BouncerColors = new Color[2]
    {
        new Color(0.03f, 0.03f, 0.035f),
        new Color(0.05f, 0.05f, 0.055f)
    };

    /// <summary>
    /// Keys must be unique, as in GestureTriggers, or the type initialiser throws. Matching is
    /// case-sensitive, so "Rave" would not find "rave". Every bouncer garment has chance 1f. The
    /// chances elsewhere lie between 0.2 and 0.7.
    /// Only the sunglasses set head.
    /// </summary>
    private static readonly Dictionary<string, ClubGarment[]> ClubWardrobe = new Dictionary<string, ClubGarment[]>
    {
        {
            "bouncer",
            new ClubGarment[3]
            {
                new ClubGarment
                {
                    // Paths follow "Avatar/Accessories/<slot>/<Name>/<Name>", with slots Chest,
                    // Head, Feet, Neck and Hands. CollarJacket and CombatBoots appear both here
                    // and under "alt" with lower chances; an edit to a path must be repeated in
                    // every place it occurs.
                    path = "Avatar/Accessories/Chest/CollarJacket/CollarJacket",
                    chance = 1f,
                    recolor = true
                },
                new ClubGarment
                {
                    path = "Avatar/Accessories/Head/LegendSunglasses/LegendSunglasses",
                    chance = 1f,
                    head = true,
                    recolor = true
                },
                new ClubGarment
                {
                    path = "Avatar/Accessories/Feet/CombatBoots/CombatBoots",
                    chance = 1f,
                    recolor = true
                }
            }
        },
        {
            "alt",
            new ClubGarment[3]
            {
                new ClubGarment
                {
                    // GoldChain also appears under "rave" with chance 0.25. Like DressShoes and
                    // Polex, it never sets recolor.
                    path = "Avatar/Accessories/Neck/GoldChain/GoldChain",
                    chance = 0.4f
                },
                new ClubGarment
                {
                    path = "Avatar/Accessories/Chest/CollarJacket/CollarJacket",
                    chance = 0.2f,
                    recolor = true
                },
                new ClubGarment
                {
                    path = "Avatar/Accessories/Feet/CombatBoots/CombatBoots",
                    chance = 0.6f,
                    recolor = true
                }
            }
        },
        {
            "elegant",
            new ClubGarment[3]
            {
                new ClubGarment
                {
                    // DressShoes and Polex leave recolor unset, so only the Blazer in this pool
                    // sets it.
                    path = "Avatar/Accessories/Chest/Blazer/Blazer",
                    chance = 0.45f,
                    recolor = true
                },
                new ClubGarment
                {
                    path = "Avatar/Accessories/Feet/DressShoes/DressShoes",
                    chance = 0.7f
                },
                new ClubGarment
                {
                    path = "Avatar/Accessories/Hands/Polex/Polex",
                    chance = 0.3f
                }
            }
        },
        {
            "rave",
            new ClubGarment[2]
            {
                new ClubGarment
                {
                    // The smallest pool, with two garments; the Sneakers path appears only here.
                    path = "Avatar/Accessories/Feet/Sneakers/Sneakers",
                    chance = 0.5f,
                    recolor = true
                },
                new ClubGarment
                {
                    path = "Avatar/Accessories/Neck/GoldChain/GoldChain",
                    chance = 0.25f
                }
            }
        }
    };

    /// <summary>
    /// Six keys map to an identical string; only "Thumbs Up" maps to something else, "ThumbsUp". A
    /// lookup by "ThumbsUp" therefore misses. A duplicate key would make the initialiser throw,
    /// which surfaces as TypeInitializationException on first use of Core.
    /// </summary>
    private static readonly Dictionary<string, string> GestureTriggers = new Dictionary<string, string>
    {
        { "ConversationGesture1", "ConversationGesture1" },
        { "Thumbs Up", "ThumbsUp" },
        { "Nod", "Nod" },
        { "DisagreeWave", "DisagreeWave" },
        { "GrabItem", "GrabItem" },
        { "Snort", "Snort" },
        { "Eat", "Eat" }
    };

    /// <summary>
    /// Keyed by int; stores one bool per key and starts empty.
    /// </summary>
    private static readonly Dictionary<int, bool> paintedCache = new Dictionary<int, bool>();

    /// <summary>
    /// Two floor points 5.8 apart in z and 0.4 apart in x.
    /// </summary>
    private static readonly Vector3[] HangoutSpots = new Vector3[2]
    {
        new Vector3(4.3f, 0f, 12.1f),
        new Vector3(3.9f, 0f, 6.3f)
    };

    /// <summary>
    /// Shares z = 4.35 with WomenDoorIn, which lies 0.22 further along x. All six door and line
    /// points sit at y = 0 and are mutable.
    /// </summary>
    private static Vector3 WomenDoorway = new Vector3(5.1f, 0f, 4.35f);

    /// <summary>
    /// Shares z = 5.6 with WomenExitStep, which is 1.3 lower in x.
    /// </summary>
    private static Vector3 LineJoin = new Vector3(5.45f, 0f, 5.6f);

    private static Vector3 WomenDoorIn = new Vector3(5.32f, 0f, 4.35f);

    /// <summary>
    /// Shares x = 4.98 with WomenDoorOutside; the two are 0.9 apart in z.
    /// </summary>
    private static Vector3 WomenDoorOut = new Vector3(4.98f, 0f, 4.45f);

    private static Vector3 WomenDoorOutside = new Vector3(4.98f, 0f, 5.35f);

    private static Vector3 WomenExitStep = new Vector3(4.15f, 0f, 5.6f);

    /// <summary>
    /// Two points at the same x, 6.2, whose z values, 2.675 and 3.425, are 0.75 apart.
    /// </summary>
    private static readonly Vector3[] WomenSinks = new Vector3[2]
    {
        new Vector3(6.2f, 0f, 2.675f),
        new Vector3(6.2f, 0f, 3.425f)
    };

    /// <summary>
    /// Four lines each; ToiletOutLines matches this count.
    /// </summary>
    private static readonly string[] ToiletInLines = new string[4] { "Finally!", "Don't look at me.", "Two minutes. Maybe three.", "Oh no. Oh no no no." };

    private static readonly string[] ToiletOutLines = new string[4] { "Better. So much better.", "Don't go in there. Trust me.", "Who drew a cat on the door?", "Okay. Round two." };

    /// <summary>
    /// Four lines with no placeholder.
    /// </summary>
    private static readonly string[] ExcuseLines = new string[4] { "Sorry, can I squeeze past?", "Excuse me!", "Scuse me, babe.", "Coming through!" };

    /// <summary>
    /// Four short lines; SkaterReady also holds four.
    /// </summary>
    private static readonly string[] SkaterDeckLines = new string[4] { "One more.", "Okay, okay. Again.", "Dropping in!", "Watch the line." };

    private static readonly string[] SkaterReady = new string[4] { "Watch this.", "Easy.", "Hold my water.", "First try. Watch." };

    /// <summary>
    /// Three lines; SkaterFell holds four, so the landed and fallen pools differ in size.
    /// </summary>
    private static readonly string[] SkaterLanded = new string[3] { "LANDED IT!", "Told you.", "Clean." };

    private static readonly string[] SkaterFell = new string[4] { "Ow. OW.", "I'm fine!! I'm fine.", "That was on purpose.", "The floor moved." };

    /// <summary>
    /// WatcherLanded and WatcherFell each hold three lines.
    /// </summary>
    private static readonly string[] WatcherLanded = new string[3] { "Okay, that was sick.", "No way!", "Again! Again!" };

    private static readonly string[] WatcherFell = new string[3] { "Bro...", "Ten out of ten. For the fall.", "You okay down there?" };

    /// <summary>
    /// Ten lines; the initialiser wraps after nine, but the array is one flat list of ten.
    /// </summary>
    private static readonly string[] CheerLines = new string[10]
    {
        "LET'S GOOO!", "Clean! Do it again!", "That's what I'm talking about!", "You're on fire tonight!", "Smooth as butter!", "Somebody sign her already!", "The ramp is yours!", "Okay, show-off!", "Textbook. Absolute textbook.",
        "My heart can't take this!"
    };

    /// <summary>
    /// The first point, (9.3, 11.55), is the centre. The others come in pairs mirrored about x =
    /// 9.3: 8.6 and 10 at z = 11.75, then 8.55 and 10.05 at z = 12.55. RampTableYaw holds one angle
    /// per point at the same index.
    /// </summary>
    private static readonly Vector3[] RampTableSpots = new Vector3[5]
    {
        new Vector3(9.3f, 0f, 11.55f),
        new Vector3(8.6f, 0f, 11.75f),
        new Vector3(10f, 0f, 11.75f),
        new Vector3(8.55f, 0f, 12.55f),
        new Vector3(10.05f, 0f, 12.55f)
    };

    /// <summary>
    /// Five angles in degrees, matching RampTableSpots by index. Each pair of mirrored points gets
    /// a lower angle on the low-x side: 165 against 200, then 150 against 215.
    /// </summary>
    private static readonly float[] RampTableYaw = new float[5] { 185f, 165f, 200f, 150f, 215f };

    /// <summary>
    /// Euler(0, 0, 0) equals Quaternion.identity. The field is not readonly, so it can be replaced
    /// at runtime.
    /// </summary>
    private static Quaternion SkaterStance = Quaternion.Euler(0f, 0f, 0f);

    /// <summary>
    /// Six lines; BouncerIdle holds five.
    /// </summary>
    private static readonly string[] BouncerGreet = new string[6] { "Evening. Hands where I can see them. ...Kidding. Go on in.", "ID? ...Fine. I'll pretend that photo looks like you.", "Nice shoes. You can stay.", "No photos, no fights, no sleeping on the speakers. Have fun.", "If you throw up, do it in the toilet. Not on my carpet.", "You look like trouble. Good trouble? We'll see." };

    private static readonly string[] BouncerIdle = new string[5] { "Keep it moving.", "I've seen things in that smoking room. Things.", "The queue outside is longer than my patience tonight.", "Water at the bar is free. Use it.", "I'm not blocking the way. I AM the way." };

    /// <summary>
    /// Six lines with no placeholder.
    /// </summary>
    private static readonly string[] WallLines = new string[6] { "What am I even doing here?", "I'm only here 'cause I know where the drugs are.", "These alt girls are so hot but I have no chance. Not my league.", "I'm not dancing. My foot is. We're not on speaking terms.", "If I stand here long enough, I'm part of the wall. Wall gets in free.", "Nobody looks at the wall. That's the plan." };

    /// <summary>
    /// Seven lines; DancerLines holds eight.
    /// </summary>
    private static readonly string[] TripLines = new string[7] { "BROOOOOOO WHAT A TRIIIIIP", "BROOOOO... THE BASS HAS COLOURS", "the walls are breathing, maaan... they're breathing WITH me", "BRO. BRO. I CAN HEAR THE LIGHTS", "WHO PUT A DISCO IN MY HEAD BROOOO", "my hands are so... far away... hi hands", "ALLLLL OF YOU ARE MY BEST FRIENDS" };

    private static readonly string[] DancerLines = new string[8] { "WOO!", "Turn it up!", "This drop!!", "One more!", "I love this one!", "Don't stop!", "Who's the DJ?!", "My legs are gone. Worth it." };

    /// <summary>
    /// A jagged array of 26 rows whose lengths are 4 or 5. Code stepping through a row has to use
    /// that row's own Length, since a fixed 5 would run past the four-line rows. The row with the
    /// repeated opening line holds that duplicate on purpose in its text, so de-duplicating would
    /// change it.
    /// </summary>
    private static readonly string[][] SmokePhilosophy = new string[26][]
    {
        new string[5] { "Freud liked coke too, you know.", "Great minds think alike.", "That explains the mother stuff.", "Everything explains the mother stuff.", "Don't bring my mother into this." },
        new string[4] { "String theory says there are eleven dimensions.", "And I still can't find my jacket in this one.", "Maybe it's in dimension seven.", "Dimension seven has a better cloakroom, I bet." },
        new string[4] { "If I get a Neuralink, can it skip the hangover?", "It'll show you ads for water.", "Premium hydration. Monthly subscription.", "Cancel anytime. You can't cancel." },
        new string[4] { "Jung said we all share one collective unconscious.", "That explains why everyone here has the same haircut.", "I don't have that haircut.", "You will. Collectively." },
        new string[5] { "Darwin would've loved the toilet line.", "Survival of the fittest bladder.", "Two stalls. Forty people.", "Nature is brutal.", "Nature should install more stalls." },
        new string[5] { "Is God a DJ?", "Only if He takes requests.", "He doesn't. Neither does ours.", "So the DJ is God?", "Don't tell him. He already thinks so." },
        new string[4] { "Schrodinger's drink: until you look, it's both full and empty.", "I looked.", "And?", "It collapsed. It's empty. Science is cruel." },
        new string[5] { "Nietzsche said if you stare into the abyss, the abyss stares back.", "That's the dance floor, man.", "The dance floor is staring at me RIGHT NOW.", "Wave at it.", "...It waved back." },
        new string[4] { "What if we live in a simulation and the bouncer is an admin?", "That's why he never blinks.", "I saw him blink once.", "That was a loading screen." },
        new string[4] { "Descartes. I think, therefore I am.", "I drink, therefore I dance.", "I smoke, therefore I cough.", "I'm here, therefore I'm late for work tomorrow." },
        new string[4] { "Evolution took four billion years to make us.", "And we used it to make techno.", "Beautiful techno though.", "Four billion years well spent." },
        new string[4] { "If the universe is expanding, why is this room so small?", "Rent.", "The universe doesn't pay rent in Meldanix Point.", "Lucky universe." },
        new string[4] { "Plato's cave was just a club with bad lighting.", "And the shadows were people waiting for the toilet.", "Plato never left the cave, did he?", "Who would? The music's good." },
        new string[4] { "Every atom in your body was once inside a star.", "Some of mine are still in the toilet.", "Too much information, star boy.", "We're all stardust, man. Some of us are just dustier." },
        new string[5] { "Buddha said desire is the root of all suffering.", "I desire a lighter.", "Suffer, then.", "...Here. Enlightenment.", "That's a lighter." },
        new string[5] { "What if deja vu is just lag in the simulation?", "What if deja vu is just lag in the simulation?", "...Stop it.", "Stop what?", "STOP IT." },
        new string[4] { "Kant said lying is always wrong.", "Kant never met my ex.", "Kant never met anybody. He walked the same street every day.", "Sounds like my ex." },
        new string[4] { "Neuralink for dogs. Imagine.", "'Who's a good boy?' 'Define good.'", "Dogs don't need philosophy. They have tennis balls.", "Honestly? Goals." },
        new string[4] { "Darwin, Freud and Jung walk into a club.", "The bouncer only lets Jung in.", "Why?", "He was on the list. The collective one." },
        new string[5] { "Do you think the moon gets lonely?", "It's got tides. It's busy.", "Busy isn't the same as happy, man.", "...Who hurt you?", "The tides." },
        new string[4] { "If a tree falls in a club and nobody hears it over the bass...", "Then it's a remix.", "Then it's the DJ's fault.", "Then it's Tuesday." },
        new string[4] { "Time is a flat circle.", "Like a vinyl.", "Like a pizza.", "Like the toilet line. It never ends, it just comes back round." },
        new string[5] { "Religion says we live forever.", "Science says we're just chemicals.", "Tonight I'm mostly chemicals.", "Then live forever, chemically.", "Amen. And cheers." },
        new string[4] { "Is free will real?", "I chose to come here.", "Your friend dragged you here.", "I chose to be dragged. Free will." },
        new string[4] { "Freud said there are no accidents.", "I spilled my drink on purpose then?", "Your subconscious hated that drink.", "My subconscious has taste." },
        new string[4] { "Imagine Neuralink plays music straight into your brain.", "No speakers, no neighbours complaining.", "No bass in the chest though.", "Then what's the point. I'm keeping my ears." }
    };

    /// <summary>
    /// Six rows; the first has seven lines and the rest six.
    /// </summary>
    private static readonly string[][] WallStories = new string[6][]
    {
        new string[7] { "Okay, wall. Hear me out.", "In 2019 I found a raccoon in my car.", "Not near the car. IN the car.", "Sitting in the driver's seat. Like he owned it.", "So I let him keep it.", "We still text. ...Well. I text him.", "Thanks for listening, wall. Nobody listens like you." },
        new string[6] { "You ever feel like nobody gets you?", "Exactly. You get it.", "Everybody here's like 'shut up, Gary'.", "My name isn't even Gary.", "It's Garry. Two R's.", "...You're the only one who never interrupts." },
        new string[6] { "So my landlord texts me 'k'.", "Just 'k'. No period. Nothing.", "What does 'k' mean, wall?", "Is it 'okay'? Is it 'kool'?", "Turns out it meant 'keep the kitten'.", "I didn't have a kitten. I have a kitten now. His name is Wall." },
        new string[6] { "Let me tell you about my grandma.", "Eighty-four. Still rides a motorbike.", "She told me: never trust a man who doesn't dance.", "I don't dance.", "...She doesn't trust me.", "Fair, honestly." },
        new string[6] { "I used to be a DJ, you know.", "One gig. A wedding.", "Played the same song for two hours.", "Nobody noticed.", "Bride cried. Good tears. I think.", "...Wall, you'd have danced. I know it." },
        new string[6] { "Wall. Wall. Big news.", "I quit my job today.", "Well. I didn't go. Same thing?", "They'll call me Monday.", "I'll be here Monday.", "You'll be here too. That's what I love about you." }
    };

    /// <summary>
    /// Twelve lines in capitals with no placeholder.
    /// </summary>
    private static readonly string[] FazaLines = new string[12]
    {
        "WHAT A TRIP WHAT A TRIP WHAT A TRIP",
        "DUDE. DUDE. DUUUDE. WHAT A TRIP.",
        "I'M SO HIGH. SO HIGH. SO HIIIGH.",
        "WHAT A TRIP, BRO. WHAT. A. TRIP.",
        "THE WALLPAPER IS BREATHING. WHAT A TRIP.",
        "TRIIIP. TRIP. TRIIIIIP.",
        "OH MAN OH MAN OH MAN WHAT A TRIP",
        "IS THE SOFA MOVING OR IS IT ME? WHAT A TRIP",
        "MY HANDS ARE SO BIG. WHAT A TRIP.",
        "SUCH A TRIP SUCH A TRIP SUCH A TRIP",
        "I CAN TASTE THE MUSIC. WHAT A TRIP, MAN.",
        "WHAT A TRIIIIIP. HI. WHO ARE YOU. WHAT A TRIP."
    };

    /// <summary>
    /// Twenty-two rows with lengths from 4 to 6, so, as with SmokePhilosophy, each row's Length
    /// sets its bound.
    /// </summary>
    private static readonly string[][] SmokeGossip = new string[22][]
    {
        new string[5] { "My ex just walked in.", "Which one?", "The one with the ferret.", "Is the ferret here too?", "The ferret is ALWAYS here." },
        new string[5] { "I lost my other shoe.", "When?", "Around 2010.", "And you're only telling us now?", "I was in denial." },
        new string[5] { "The DJ played my song!", "You requested it?", "No, it's just my song. Spiritually.", "They don't take requests anyway.", "The universe took it." },
        new string[5] { "I'm gonna ask the bartender out.", "She's married.", "To who?", "To the bar.", "...Fair. It's a nice bar." },
        new string[5] { "How much was your drink?", "Twelve bucks.", "For a drink?", "For a feeling.", "Feelings are expensive in Meldanix Point." },
        new string[6] { "My mom thinks I'm at a library.", "Mine thinks I'm a lawyer.", "Aren't you?", "Not since Tuesday.", "What happened Tuesday?", "Don't." },
        new string[5] { "Did you see the skater fall?", "Which time?", "The one with the spin.", "They all had a spin.", "Then all of them. Ten out of ten." },
        new string[5] { "I'm leaving after this one.", "You said that at midnight.", "And I meant it at midnight.", "What changed?", "The song changed." },
        new string[5] { "There's a guy in the toilet line doing push-ups.", "Why?", "He said the line is his gym now.", "Is it working?", "He's on rep two hundred." },
        new string[5] { "My uber rating is 3.1.", "What did you do?", "I sang. Twice. Both directions.", "Which song?", "This one. It's always this one." },
        new string[5] { "Who's got gum?", "Me. It's been in my pocket since summer.", "...I'll take it.", "Brave.", "Desperate. Same thing tonight." },
        new string[5] { "The bouncer winked at me.", "He has something in his eye.", "We have something, yes.", "You have a crush on the bouncer.", "Everyone has a crush on the bouncer." },
        new string[6] { "I texted my boss 'love you'.", "By accident?", "By tequila.", "Did he answer?", "He said 'k'.", "Oof. Promotion's gone." },
        new string[4] { "Are these sneakers new?", "Since this morning.", "They look tired.", "So do I. We're a set." },
        new string[5] { "Guess who's DJing next week.", "Your cousin?", "My cousin.", "The one who plays only car alarms?", "He calls it a genre now." },
        new string[5] { "I ate a gas station sandwich before coming here.", "Why would you do that?", "It was looking at me.", "Was it worth it?", "Ask me in an hour." },
        new string[5] { "Somebody stole my lighter.", "Same guy as last week?", "Same guy. Same lighter.", "Wait, so he gave it back?", "He sold it back. Two bucks." },
        new string[6] { "I'm thinking of getting a tattoo.", "Of what?", "The club logo.", "Where?", "On my forehead. So I never forget.", "You won't remember tonight anyway." },
        new string[5] { "My cat has more followers than me.", "What does your cat post?", "Nothing. It's a cat.", "And it still wins.", "Every day." },
        new string[5] { "Who's driving home?", "Not me.", "Not me.", "...So we're walking.", "We're dancing home. It's faster." },
        new string[5] { "My neighbour called the cops on my music.", "Too loud?", "Too good.", "Sure.", "He's here now. Third from the left." },
        new string[5] { "I've been in this smoking room for two hours.", "You don't even smoke.", "I'm here for the sofa.", "Same.", "Same. Sofa gang." }
    };

    /// <summary>
    /// Fifty-two single lines, stored flat rather than in rows like SmokeGossip.
    /// </summary>
    private static readonly string[] SmokeTalk = new string[52]
    {
        "Did you see the guy by the speakers? He's been dancing since Tuesday.",
        "The cops in Westville have nothing better to do. Swear.",
        "I came here for one drink. That was yesterday.",
        "Somebody stole my lighter. Again. Same guy. I can see him from here.",
        "Meldanix Point needs more places like this. And fewer gnomes.",
        "Does the bouncer ever smile? ...Once. Nobody talks about it.",
        "I quit smoking. This is a celebration one.",
        "The toilet line is a social event at this point.",
        "The skater kid fell four times and still looks cooler than me.",
        "Who leaves a traffic cone at the cloakroom?",
        "My ears are ringing in four-four.",
        "I told my mom I'm at a quiet book club.",
        "If the ceiling sweats, it's a good night. The ceiling is sweating.",
        "Is it one long song or many short ones? Doesn't matter.",
        "The docks at 4 AM? Hard pass. I've seen what's in that water.",
        "I'm not tired. My face is just resting.",
        "My phone died at midnight. Best night of my life.",
        "The DJ looked at me. I think we're friends now.",
        "I lost my friends three hours ago. Made new ones. You're new ones.",
        "Why is the water free but the cola costs three bucks? Who's the dealer here?",
        "My uber driver is outside. He's been outside since one.",
        "I swear the bass moved my organs a little to the left.",
        "Somebody's sneaker is on the dance floor. Just one. Cinderella vibes.",
        "I'm here for the music. And the sofa. Mostly the sofa.",
        "Rule nine is my favourite. What was rule nine?",
        "The priest dances better than me. I'm not okay.",
        "First time here? Don't trust the skater. He says 'easy' every time.",
        "We should start a band. Techno. No instruments. Just vibes.",
        "My ears will remember this tomorrow. I won't.",
        "Is it smoke or fog? Doesn't matter. Everything's purple.",
        "If a pigeon wore shoes, would it wear two or four?",
        "I think my shadow left early. Didn't even say bye.",
        "This sofa has seen more than my therapist.",
        "What if the moon is just the sun's night shift?",
        "I named my cactus Kevin. Kevin's doing better than me.",
        "Do fish know they're wet? Asking for a fish.",
        "I once ate cereal with orange juice. I'm not the same man.",
        "My landlord texts me 'k'. Just 'k'. I lie awake at night.",
        "Who decided wallpaper should look like a peacock had a breakdown? I love it.",
        "If you smoke in a smoking room, is it still rebellious?",
        "The fan on the wall looks like it knows things.",
        "My ex is a mime. I still don't know what she was trying to say.",
        "Every time I blink, the DJ changes shirt. Or I'm blinking wrong.",
        "I tried to be a morning person once. Never again.",
        "Somewhere a goose is louder than this club. Respect.",
        "Ever notice the ceiling is just a floor for spiders?",
        "My horoscope said 'avoid stairs'. Took the ramp. Fell on the ramp.",
        "Sofa's red, wallpaper's gold, my lungs are crying. Classy.",
        "I don't trust stairs. They're always up to something.",
        "In another universe I'm a sandwich. Happy, probably.",
        "We're all just raccoons in nicer jackets.",
        "If you whisper to a cigarette, it burns slower. Science."
    };

    /// <summary>
    /// Eleven short replies with no placeholder.
    /// </summary>
    private static readonly string[] SmokeReplies = new string[11] { "Bro.", "...Deep.", "Wait, what?", "Valid.", "I need to sit down after that one.", "Say that again but slower.", "You should write a book.", "No. Yes. Maybe.", "That's the smoke talking.", "I felt that in my soul.", "Hahaha. Wait. Why am I laughing?" };

    /// <summary>
    /// Four lines each for QueueLines and RampLines.
    /// </summary>
    private static readonly string[] QueueLines = new string[4] { "Two stalls. Forty people. Math is hard tonight.", "Someone's been in there for twenty minutes.", "I'm not dancing, I'm just holding it rhythmically.", "Is the 'all genders' one free?" };

    private static readonly string[] RampLines = new string[4] { "Is that board even yours?", "Bro, not on the coping...", "One more and I'm trying.", "He's been going since midnight." };

    /// <summary>
    /// Eight lines, twice as many as RampLines.
    /// </summary>
    private static readonly string[] RampSitLines = new string[8] { "Bet he bails on the next one.", "Five bucks says kickflip.", "Do a kickflip!", "My knees hurt just watching.", "Remember when you tried? Ambulance.", "Okay that was actually clean.", "Wanna go dance after this one?", "This deck is the best seat in the club." };

    /// <summary>
    /// Four lines; HuggerLines holds five.
    /// </summary>
    private static readonly string[] SleeperLines = new string[4] { "Zzz...", "...five more minutes...", "*snore*", "...is it Tuesday?" };

    private static readonly string[] HuggerLines = new string[5] { "I live here now.", "The sub is my therapist.", "Day four. Still going.", "Don't talk to me. I'm one with the bass.", "Is it Tuesday? It feels like Tuesday." };

    /// <summary>
    /// Four lines each for DjLines and DrinkerLines.
    /// </summary>
    private static readonly string[] DjLines = new string[4] { "Make some noise!", "This one's for the smoking room!", "Hydrate, people!", "Hands up, Meldanix Point!" };

    private static readonly string[] DrinkerLines = new string[4] { "The water here is the best value in town.", "One more and I'll dance. Maybe.", "I'm only here for the bass.", "Plastic cups. Classy." };

    /// <summary>
    /// Three lines with no placeholder.
    /// </summary>
    private static readonly string[] ClosingLines = new string[3] { "Alright, that's a wrap, lovelies! Off you go to the afterparty!", "Lights on, music off - thank you, Meldanix Point! Afterparty's somewhere else!", "That's all for tonight, my darlings. Drink some water and go dance at the afters!" };

    /// <summary>
    /// The second line embeds double quotes through \" escapes. None of the four holds a
    /// placeholder.
    /// </summary>
    private static readonly string[] ClubVomitTexts = new string[4] { "You hug the toilet like an old friend. The bass keeps going without you.", "Somebody knocks on the door. \"Occupied!\" you gurgle.", "The graffiti on the door says 'BEEN THERE'. Same.", "You can still hear the DJ. The DJ can't hear you. Good." };

    /// <summary>
    /// This is a rectangular array, so every row must hold exactly seven values or the initialiser
    /// will not compile. Rows are grouped by their first value: -1, then 1, then 2.
    /// </summary>
    private static readonly float[,] RampStickerSpots = new float[11, 7]
    {
        { -1f, -3.1f, 0.92f, 1f, 0.5f, 2.56f, 4f },
        { -1f, -3.02f, 0.4f, 5f, 0.32f, 1f, -7f },
        { -1f, 3f, 0.95f, 3f, 0.36f, 1f, -3f },
        { -1f, 3.15f, 0.4f, 8f, 0.45f, 2.88f, 6f },
        { 1f, -3f, 0.86f, 2f, 0.48f, 2.84f, -5f },
        { 1f, -3.18f, 0.36f, 6f, 0.45f, 3.01f, 3f },
        { 1f, 3.05f, 0.9f, 4f, 0.48f, 2.56f, 2f },
        { 1f, 3.12f, 0.4f, 7f, 0.38f, 1.4f, -6f },
        { 2f, -1f, 0.92f, 1f, 0.5f, 2.56f, -3f },
        { 2f, 0.95f, 0.5f, 2f, 0.42f, 2.84f, 8f },
        { 2f, 0.05f, 1.02f, 6f, 0.45f, 3.01f, -2f }
    };

    /// <summary>
    /// Twelve rows of three lines, except the sixth, which has four. As with the other jagged
    /// arrays, a row's own Length sets its bound.
    /// </summary>
    private static readonly string[][] LineTalkConvos = new string[12][]
    {
        new string[3] { "I look terrible.", "You look AMAZING. Stop it.", "...Okay, I look amazing." },
        new string[3] { "I can't do this. I'm gonna ask him to dance.", "U go girl!", "You've got this. I believe in you!" },
        new string[3] { "Is my eyeliner okay?", "Iconic. Literally iconic.", "Love you, toilet friend." },
        new string[3] { "I've been waiting forever.", "You're next, babe. Stay strong.", "Hold my hand. Spiritually." },
        new string[3] { "I love your top!", "Thank you! I love YOUR top!", "We're best friends now. That's the rule." },
        new string[4] { "He didn't text back.", "His loss. You're a ten.", "A ten in this lighting? Bold.", "A ten in ANY lighting." },
        new string[3] { "Do you have a hair tie?", "Take two. Keep one.", "You're an angel." },
        new string[3] { "I'm gonna tell her I like her.", "YES. Go! Now! After the toilet.", "After the toilet. Obviously." },
        new string[3] { "My feet hurt so much.", "Swap shoes for a song?", "Deal. Toilet sisters." },
        new string[3] { "You're so pretty, I'm crying.", "Don't cry, you'll ruin your eyeliner!", "Too late. Worth it." },
        new string[3] { "I danced for two hours straight.", "Queen behaviour.", "Hydrate, queen. Water's free." },
        new string[3] { "First time here?", "Yeah... is it always this fun?", "Always. You're one of us now." }
    };

    /// <summary>
    /// Twelve names, some with spaces or hyphens such as "FastFood T-Shirt". Membership uses the
    /// default case-sensitive string comparer. The field is not readonly, so the whole set can be
    /// replaced, not only edited.
    /// </summary>
    private static HashSet<string> plainTops = new HashSet<string>
    {
        "T-Shirt", "Tucked T-Shirt", "V-Neck", "Buttonup", "RolledButtonup",
        "Overalls", "HazmatSuit", "FastFood T-Shirt", "GasStation T-Shirt",
        "Nipples", "ChestHair1", "UpperBodyTattoos"
    };

    /// <summary>
    /// Starts empty. Together with the two dictionaries after it, it is internal, so any code in
    /// the assembly can add or remove entries.
    /// </summary>
    internal static HashSet<Texture> topTextures = new HashSet<Texture>();

    internal static Dictionary<string, GlbModel> glbModels = new Dictionary<string, GlbModel>();

    internal static Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

    /// <summary>
    /// This must stay above Fronts, which copies this reference while the type initialiser runs.
    /// Capacity is 2000.
    /// </summary>
    private static readonly LaunderFront BudsFront = new LaunderFront
    {
        id = "budsbar",
        name = "Bud's Bar",
        partner = "Bud",
        capacity = 2000f,
        cut = 0.08f
    };

    /// <summary>
    /// Holds one element, BudsFront, whose cut of 0.08 equals 8 per 100. The array field is neither
    /// readonly nor private, so code in the assembly can replace it or change its single slot.
    /// </summary>
    internal static LaunderFront[] Fronts = new LaunderFront[1] { BudsFront };

    /// <summary>
    /// tune, tuneDefaults and tuneWrittenDefaults all map strings to floats and start empty. Only
    /// tune is internal.
    /// </summary>
    internal static Dictionary<string, float> tune = new Dictionary<string, float>();

    private static Dictionary<string, float> tuneDefaults = new Dictionary<string, float>();

    private static Dictionary<string, float> tuneWrittenDefaults = new Dictionary<string, float>();

    /// <summary>
    /// Starts empty; mxClips and mouthUvs are internal, while mouthDumped is a private set of
    /// strings.
    /// </summary>
    internal static Dictionary<string, MxClip> mxClips = new Dictionary<string, MxClip>();

    internal static Dictionary<string, Vector2> mouthUvs = new Dictionary<string, Vector2>();

    private static HashSet<string> mouthDumped = new HashSet<string>();

    /// <summary>
    /// A readonly offset whose length is only about 0.00144, far smaller than the scene positions
    /// in this class.
    /// </summary>
    internal static readonly Vector3 FaceMouthHead = new Vector3(0f, 0.000422f, 0.001375f);

    /// <summary>
    /// Its length is sqrt(0.195² + 0.231² + 0.953²) ≈ 0.9998, so it is a unit vector to within
    /// rounding. Normalising it changes it very little.
    /// </summary>
    internal static readonly Vector3 FaceMouthNormal = new Vector3(0.195f, -0.231f, 0.953f);

    /// <summary>
    /// Keyed by Transform and starting empty. exactMouthFailed below holds Transforms in a separate
    /// set.
    /// </summary>
    internal static Dictionary<Transform, Vector3> exactMouths = new Dictionary<Transform, Vector3>();

    private static HashSet<Transform> exactMouthFailed = new HashSet<Transform>();

    /// <summary>
    /// The first three entries equal HyDanceClips[0] to [2] and the last two equal HyBboyClips, as
    /// separate copies of the same literals. A renamed clip file has to be updated in both places.
    /// </summary>
    private static readonly string[] PlayerDanceClips = new string[5] { "anim_dance1_mx.txt", "anim_dance2_mx.txt", "anim_dance3_mx.txt", "anim_bboy1_mx.txt", "anim_bboy2_mx.txt" };

    /// <summary>
    /// Six lines; ChapelPrayers holds four.
    /// </summary>
    private static readonly string[] AltarPrayers = new string[6] { "Lord, please keep the cops looking the other way today.", "Bless my plants with good harvests and my customers with patience.", "Lord, keep the cops away from my van. Amen.", "You feel lighter. Your wallet does too, but that's another story.", "The silence of the church calms your nerves. Business can wait.", "Dear Lord, if you're listening... please make Cuke sugar-free." };

    private static readonly string[] ChapelPrayers = new string[4] { "You look at the painting for a long time. Somehow, you feel understood.", "Whoever painted this clearly had a vision. A strange one, but a vision.", "The little stick figures smile back at you. You smile too.", "You light a candle and make a wish. Nobody needs to know what it was." };

    /// <summary>
    /// latheMeshes, softMeshes and lowPolyMeshes all map strings to Mesh and start empty.
    /// </summary>
    internal static Dictionary<string, Mesh> latheMeshes = new Dictionary<string, Mesh>();

    /// <summary>
    /// A mutable offset of -0.825 on y only, with x and z at zero.
    /// </summary>
    private static Vector3 SittingOffset = new Vector3(0f, -0.825f, 0f);

    internal static Dictionary<string, Mesh> softMeshes = new Dictionary<string, Mesh>();

    internal static Dictionary<string, Mesh> lowPolyMeshes = new Dictionary<string, Mesh>();

    /// <summary>
    /// Maps strings to SprayCanvas and starts empty; it is internal.
    /// </summary>
    internal static Dictionary<string, SprayCanvas> sprayStore = new Dictionary<string, SprayCanvas>();

    /// <summary>
    /// Ten colours, each with alpha byte.MaxValue, so all are fully opaque. The last two are near
    /// white (250) and near black (25, 25, 28) rather than hues.
    /// </summary>
    private static readonly Color32[] SprayPalette = new Color32[10]
    {
        new Color32(230, 30, 45, byte.MaxValue),
        new Color32(250, 120, 20, byte.MaxValue),
        new Color32(250, 220, 40, byte.MaxValue),
        new Color32(60, 190, 70, byte.MaxValue),
        new Color32(30, 200, 210, byte.MaxValue),
        new Color32(40, 90, 230, byte.MaxValue),
        new Color32(150, 60, 220, byte.MaxValue),
        new Color32(250, 90, 180, byte.MaxValue),
        new Color32(250, 250, 250, byte.MaxValue),
        new Color32(25, 25, 28, byte.MaxValue)
    };

    /// <summary>
    /// Three sizes, 6, 14 and 28. Each is roughly double the one before: 14 / 6 ≈ 2.33, then 28 /
    /// 14 = 2.
    /// </summary>
    private static readonly float[] SprayBrushes = new float[3] { 6f, 14f, 28f };
}
