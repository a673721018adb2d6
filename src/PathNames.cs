/*
 * Maps a discovered location to the name it is announced under, using its prefab name, its kind
 * and its enter text. A dungeon is looked up first in the Dungeons table by enter text. Any kind
 * is then looked up by prefab in the Display table, and both tables ignore case. When neither
 * matches, the key that was tried is written once as a warning, and a generic name chosen by kind
 * is returned, so the caller always gets a non-empty name. The Unknown set is the only state kept
 * between calls, and it only grows.
 */
using System.Collections.Generic;

namespace LorsaVel.Talented
{
    /// <summary>
    /// The name a discovered location is announced under.
    /// </summary>
    internal static class PathNames
    {
        /// <summary>Dungeon names keyed on the location's enter text, so one dungeon
        /// spawned under several prefabs answers as one name.</summary>
        private static readonly Dictionary<string, string> Dungeons =
            new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "$location_forestcrypt",   "Burial Chambers" },
            { "$location_sunkencrypt",   "Sunken Crypts" },
            { "$location_forestcave",    "Troll Caves" },
            { "$location_mountaincave",  "Mountain Caves" },
            { "$location_bearcave",      "Bear Caves" },
            { "$location_dvergrtown",    "Infested Mines" },
            { "$location_morgenhole",    "Morgen Holes" },
        };

        /// <summary>
        /// Display names keyed on the prefab, regardless of case.
        /// </summary>
        private static readonly Dictionary<string, string> Display =
            new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "woodfarm1", "Abandoned Farm" }, { "woodvillage1", "Abandoned Village" },
            { "combatruin01", "Black Forest Ruins" }, { "ruin1", "Black Forest Ruins" }, { "ruin2", "Black Forest Ruins" },
            { "drakenest01", "Drake Nest" },
            { "goblincamp2", "Fuling Camp" },
            { "grave1", "Grave" }, { "mountaingrave01", "Grave" },
            { "greydwarf_camp1", "Greydwarf Camp" },
            { "infestedtree01", "Infested Tree" },
            { "abandonedlogcabin02", "Log Cabin" }, { "abandonedlogcabin03", "Log Cabin" }, { "abandonedlogcabin04", "Log Cabin" },
            { "lumbercamp", "Lumber Camp" },
            { "northmemorialplace", "North Memorial" },
            { "northvillage", "North Village" },
            { "runestone_meadows", "Runestones" },
            { "stonehouse1_heath", "Stone House" }, { "stonehouse2_heath", "Stone House" }, { "stonehouse3", "Stone House" }, { "stonehouse4", "Stone House" }, { "stonehouse5_heath", "Stone House" },
            { "ruin3", "Stone Tower" }, { "stonetower1", "Stone Tower" }, { "stonetower3", "Stone Tower" },
            { "stonetowerruins03", "Stone Tower Ruins" }, { "stonetowerruins04", "Stone Tower Ruins" }, { "stonetowerruins05", "Stone Tower Ruins" }, { "stonetowerruins07", "Stone Tower Ruins" }, { "stonetowerruins08", "Stone Tower Ruins" }, { "stonetowerruins09", "Stone Tower Ruins" }, { "stonetowerruins10", "Stone Tower Ruins" },
            { "swamphut1", "Swamp Hut" }, { "swamphut2", "Swamp Hut" }, { "swamphut3", "Swamp Hut" }, { "swamphut4", "Swamp Hut" }, { "swamphut5", "Swamp Hut" },
            { "swampruin1", "Swamp Ruin" }, { "swampruin2", "Swamp Ruin" },
            { "tarpit1", "Tar Pit" }, { "tarpit2", "Tar Pit" }, { "tarpit3", "Tar Pit" },
            { "volturenest", "Volture Nest" },
            { "waymarker01", "Waymarker" }, { "waymarker02", "Waymarker" },
            { "mountainwell1", "Well" }, { "swampwell1", "Well" },
            { "woodhouse1", "Wood House" }, { "woodhouse10", "Wood House" }, { "woodhouse11", "Wood House" }, { "woodhouse12", "Wood House" }, { "woodhouse13", "Wood House" }, { "woodhouse2", "Wood House" }, { "woodhouse3", "Wood House" }, { "woodhouse4", "Wood House" }, { "woodhouse5", "Wood House" }, { "woodhouse6", "Wood House" }, { "woodhouse7", "Wood House" }, { "woodhouse8", "Wood House" }, { "woodhouse9", "Wood House" },

            { "dolmen01", "Dolmen" }, { "dolmen02", "Dolmen" }, { "dolmen03", "Dolmen" },
            { "firehole", "Fire Hole" },
            { "shipsetting01", "Ship Setting" },
            { "shipwreck01", "Shipwreck" }, { "shipwreck02", "Shipwreck" }, { "shipwreck03", "Shipwreck" }, { "shipwreck04", "Shipwreck" },
            { "stonecircle", "Stone Circle" },
            { "stonehenge1", "Stone Henge" }, { "stonehenge2", "Stone Henge" }, { "stonehenge3", "Stone Henge" }, { "stonehenge4", "Stone Henge" }, { "stonehenge5", "Stone Henge" }, { "stonehenge6", "Stone Henge" },

            { "fortressruins", "Fortress Ruin" },
            { "charredfortress", "Charred Fortress" },
            { "charredruins1", "Charred Ruin" }, { "charredruins2", "Charred Ruin" }, { "charredruins3", "Charred Ruin" }, { "charredruins4", "Charred Ruin" },
            { "charredtowerruins1", "Charred Tower" }, { "charredtowerruins1_dvergr", "Charred Tower" }, { "charredtowerruins2", "Charred Tower" }, { "charredtowerruins3", "Charred Tower" },
            { "runestone_plains", "Runestones" },

            { "runestone_draugr", "Runestones" },
            { "frozenship01_dn", "Frozen Ship" }, { "frozenship02_dn", "Frozen Ship" }, { "frozenship03_dn", "Frozen Ship" },
            { "mistlands_excavation1", "Dvergr Excavation" }, { "mistlands_excavation2", "Dvergr Excavation" }, { "mistlands_excavation3", "Dvergr Excavation" },
            { "mistlands_guardtower1_new", "Dvergr Guard Tower" }, { "mistlands_guardtower1_ruined_new", "Dvergr Guard Tower" }, { "mistlands_guardtower1_ruined_new2", "Dvergr Guard Tower" }, { "mistlands_guardtower2_new", "Dvergr Guard Tower" }, { "mistlands_guardtower3_new", "Dvergr Guard Tower" }, { "mistlands_guardtower3_ruined_new", "Dvergr Guard Tower" },
            { "mistlands_harbour1", "Dvergr Harbour" },
            { "mistlands_lighthouse1_new", "Dvergr Lighthouse" },
            { "mistlands_giant1", "Giant Remains" }, { "mistlands_giant2", "Giant Remains" },
            { "mistlands_roadpost1", "Road Post" },
            { "mistlands_rockspire1", "Rock Spire" },
            { "mistlands_statue1", "Statues" }, { "mistlands_statue2", "Statues" }, { "mistlands_statuegroup1", "Statues" },
            { "mistlands_swords1", "Sword Stones" }, { "mistlands_swords2", "Sword Stones" }, { "mistlands_swords3", "Sword Stones" },
            { "mistlands_viaduct1", "Viaduct" }, { "mistlands_viaduct2", "Viaduct" },
            { "runestone_mistlands", "Runestones" },
            { "sulfurarch", "Sulfur Arch" },
            { "placeofmystery1", "Place of Mystery" }, { "placeofmystery2", "Place of Mystery" }, { "placeofmystery3", "Place of Mystery" },

            { "ashlandruins", "Ashlands Ruin" },
            { "drakelorestone", "Runestones" },
            { "runestone_ashlands", "Runestones" },
            { "runestone_blackforest", "Runestones" },
            { "runestone_boars", "Runestones" },
            { "runestone_greydwarfs", "Runestones" },
            { "runestone_swamps", "Runestones" },
            { "runestone_mountains", "Runestones" },
        };

        /// <summary>Texts already written to the log as missing, so a prefab or $location that
        /// matches nothing is said about once, not every time a location is entered on it.</summary>
        private static readonly HashSet<string> Unknown = new HashSet<string>();

        /// <summary>
        /// Only the exact, case-sensitive kinds "dungeon" and "altar" get special handling; any
        /// other kind, including null, is treated as a landmark. For example, kind "dungeon" with
        /// enter text "$LOCATION_FORESTCRYPT" returns "Burial Chambers" whatever the prefab is.
        /// Kind "altar" with prefab "stonetower1" returns "Stone Tower", because the Display lookup
        /// does not look at kind.
        /// </summary>
        internal static string For(string prefab, string kind, string enterText)
        {
            // Shared out parameter for both lookups; it is only read after a TryGetValue that
            // returned true.
            string name;
            // A dungeon's enter text wins over the prefab: one dungeon can spawn under
            // more than one prefab name.
            if (kind == "dungeon" && !string.IsNullOrEmpty(enterText) && Dungeons.TryGetValue(enterText, out name)) return name;

            // Reached by every kind, including a dungeon whose enter text is empty or not in
            // Dungeons, so a dungeon prefab listed in Display still gets its name. The empty check
            // also keeps a null prefab away from TryGetValue, which throws on a null key.
            if (!string.IsNullOrEmpty(prefab) && Display.TryGetValue(prefab, out name)) return name;

            // The warning names a dungeon by its enter text whenever it has one, even though its
            // prefab was also tried and missed. Everything else is named by its prefab, which may
            // be null or empty.
            var key = kind == "dungeon" && !string.IsNullOrEmpty(enterText) ? enterText : prefab;
            // HashSet.Add returns false for a key already present, so each key warns only once,
            // and later calls with it go straight to the fallback. The set uses the default
            // case-sensitive comparer, unlike both tables, so two spellings that differ only in
            // case each warn once. An empty or null key is neither logged nor stored.
            if (!string.IsNullOrEmpty(key) && Unknown.Add(key))
                TalentedPlugin.Log.LogWarning("path: no display name for location \"" + key + "\" - announced as its kind. Add it here and to Radar Love's catalog.");

            // Fallback name by kind, reached both right after a warning and for a key already
            // warned about. String switch cases match exactly, so "Dungeon" with a capital letter
            // lands in default.
            switch (kind)
            {
                case "altar":   return "Boss Altar";
                case "dungeon": return "Dungeon";
                // Covers null, "landmark" and any other kind not matched above.
                default:        return "Landmark";
            }
        }
    }
}
