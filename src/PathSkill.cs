using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace LorsaVel.Talented
{
    /// <summary>
    /// The Pathfinding skill. It widens what the map reveals around the player and
    /// speeds up the ship the player sails; discoveries raise it.
    /// </summary>
    internal static class PathSkill
    {
        internal const string Identifier = "lorsavel.talented.pathfinder";
        /// <summary>
        /// Zero means the skill is not registered. Every caller checks for it before using Skill.
        /// </summary>
        internal static Skills.SkillType Skill { get; private set; } = 0;

        private static Jotunn.Configs.SkillConfig s_config;

        /// <summary>
        /// Experience given for each kind of discovery.
        /// </summary>
        internal const float ExploreGain   = 1.0f;
        /// <summary>
        /// These base amounts are scaled by the gain-rate percentage in Raise.
        /// </summary>
        internal const float LocationGain  = 5.0f;
        internal const float DungeonGain   = 15.0f;
        internal const float ChestGain     = 5.0f;
        internal const float RunestoneGain = 20.0f;
        internal const float VegvisirGain  = 25.0f;
        internal const float AltarGain     = 50.0f;

        internal static void Register()
        {
            // With the feature off the skill is not registered at all, so it never shows in
            // the skills list. A character's level in it is lost from the next time that
            // character saves.
            if (!TalentedPlugin.Settings.PathfindingEnabled.Value)
            {
                TalentedPlugin.Log.LogInfo("path: Pathfinding is switched off, so the skill is not registered. Any level it had reached is lost the next time this character saves.");
                return;
            }

            // The icon is set once the vanilla prefabs are available.
            s_config = new Jotunn.Configs.SkillConfig
            {
                Identifier = Identifier,
                Name = "$talented_pathfinder",
                Description = "$talented_pathfinder_desc",
                IncreaseStep = 1,
            };
            Skill = SkillManager.Instance.AddSkill(s_config);
            // The icon can't be set yet, because the vanilla prefabs do not exist at this point.
            PrefabManager.OnVanillaPrefabsAvailable += SetIcon;
        }

        private static void SetIcon()
        {
            // Unsubscribing first makes this handler run only once.
            PrefabManager.OnVanillaPrefabsAvailable -= SetIcon;
            // An icon that is already set is kept.
            if (s_config == null || s_config.Icon != null) return;

            foreach (var name in IconPieces)
            {
                var prefab = PrefabManager.Instance.GetPrefab(name);
                var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece == null || piece.m_icon == null) continue;
                s_config.Icon = piece.m_icon;
                TalentedPlugin.Log.LogInfo("path: skill icon taken from " + name + ", sprite \"" + piece.m_icon.name + "\".");
                return;
            }
            TalentedPlugin.Log.LogWarning("path: none of the icon pieces were found; Pathfinding will show the default icon.");
        }

        internal static Sprite Icon => s_config != null ? s_config.Icon : null;
        /// <summary>
        /// Tried in order, and the first piece with an icon wins.
        /// </summary>
        private static readonly string[] IconPieces = { "piece_cartographytable" };

        internal static void Raise(float experience, string why)
        {
            if (experience <= 0f || Skill == 0 || !TalentedPlugin.Settings.PathfindingEnabled.Value) return;
            var player = Player.m_localPlayer;
            if (player == null) return;

            // At a 50% rate a dungeon's 15 becomes 7.5. A rate of 0 or less gives nothing.
            float rate = TalentedPlugin.Settings.PathSkillGainRate.Value / 100f;
            if (rate <= 0f) return;
            experience *= rate;

            player.RaiseSkill(Skill, experience);
            if (TalentedPlugin.Settings.LogBonusRolls.Value)
                TalentedPlugin.Log.LogInfo($"path: +{experience:0.##} from {why}");
        }

        /// <summary>
        /// True the first time this character finds a thing of this kind at these
        /// coordinates, and false on every later visit. The kind is part of the key,
        /// because two kinds of thing that share a square are still two things to be
        /// awarded for.
        /// </summary>
        internal static bool FirstTime(string kind, Vector3 pos)
        {
            var player = Player.m_localPlayer;
            if (player == null || player.m_customData == null) return false;

            // x and z are rounded to whole units and height is ignored, so (10.4, 5, -3.6) becomes
            // "10_-4". Two finds of one kind that round to the same square count once.
            string key = "lorsavel.talented.path." + kind + "." +
                         $"{Mathf.RoundToInt(pos.x)}_{Mathf.RoundToInt(pos.z)}";

            // The record lives in the character's custom data, so each character earns its own
            // first finds.
            if (player.m_customData.ContainsKey(key)) return false;

            player.m_customData[key] = "1";
            return true;
        }

        /// <summary>
        /// Shows an unlock message for a discovery when announcing is switched on.
        /// </summary>
        internal static void Announce(string title, string description)
        {
            // Nothing is queued when the feature or announcing is off, or when the title is empty.
            if (!TalentedPlugin.Settings.PathfindingEnabled.Value || !TalentedPlugin.Settings.PathAnnounce.Value || string.IsNullOrEmpty(title)) return;
            var hud = MessageHud.instance;
            if (hud != null) hud.QueueUnlockMsg(Icon, title, description);
        }
    }
}
