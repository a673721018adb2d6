// Stand-in for the Jotunn modding library (Jotunn, Jotunn.Configs, Jotunn.Entities,
// Jotunn.Managers, Jotunn.Utils): console commands registered into the game console, custom skills
// made known to every Skills, the vanilla-prefabs event the host's part raises, prefab lookup and
// English texts fed to the game's localisation.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { ClientMustHaveMod }
    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Extensions
{
    /// <summary>The library's extension methods; the plug-in calls none of them.</summary>
    internal static class Nothing
    {
    }
}

namespace Jotunn.Configs
{
    public class SkillConfig
    {
        internal Skills.SkillDef m_def;
        Sprite m_icon;
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public float IncreaseStep { get; set; }

        /// <summary>Setting it later changes the registered skill's icon too.</summary>
        public Sprite Icon
        {
            get => m_icon;
            set { m_icon = value; if (m_def != null) m_def.m_icon = value; }
        }
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args, Terminal context);
    }

    public class CustomLocalization
    {
        public void AddTranslation(string language, Dictionary<string, string> tokens)
        {
            foreach (var token in tokens) Localization.instance.AddWord(language, token.Key, token.Value);
        }
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        public void AddConsoleCommand(ConsoleCommand command)
            => Terminal.commands[command.Name] = new Terminal.ConsoleCommand(command.Name, command.Help, command.Run);
    }

    public class SkillManager
    {
        public static SkillManager Instance { get; } = new SkillManager();
        internal readonly List<Skills.SkillDef> m_skills = new List<Skills.SkillDef>();

        /// <summary>The skill's number is the identifier's stable hash; every Skills, now and
        /// later, learns its definition, and its name is localised as $skill_NUMBER.</summary>
        public Skills.SkillType AddSkill(SkillConfig config)
        {
            var type = (Skills.SkillType)config.Identifier.GetStableHashCode();
            config.m_def = new Skills.SkillDef { m_skill = type, m_increseStep = config.IncreaseStep, m_icon = config.Icon, m_description = config.Description };
            m_skills.Add(config.m_def);
            Localization.instance.AddWord("English", "skill_" + (int)type, config.Name);
            foreach (Skills skills in UnityEngine.Object.FindObjectsOfType<Skills>()) skills.m_skills.Add(config.m_def);
            return type;
        }
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised by the host's part once the scene's prefabs exist.</summary>
        public static event Action OnVanillaPrefabsAvailable;
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name)
            => ZNetScene.instance?.GetPrefab(name) ?? ObjectDB.instance?.GetItemPrefab(name);
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        readonly CustomLocalization m_localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => m_localization;
    }
}

/// <summary>What the in-game settings manager reads off an entry's tags.</summary>
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
    public int? Order;
}
