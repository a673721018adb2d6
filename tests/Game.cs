using System.Linq;
using LorsaVel.Talented;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talented.Tests
{
    /// <summary>The game's state is static, so every test runs in this one collection, each on a
    /// new game with the plug-in's settings at their defaults and a seeded random.</summary>
    [CollectionDefinition("game")]
    public class GameCollection { }

    [Collection("game")]
    public abstract class Game
    {
        protected Game()
        {
            Host.Start();
            foreach (var entry in Host.Plugin.Config.Values) entry.BoxedValue = entry.DefaultValue;
            MessageHud.instance.m_shown.Clear();
            Host.Console.m_chatBuffer.Clear();
            InventoryGui.instance.m_craftRecipe = null;
            InventoryGui.instance.m_craftUpgradeItem = null;
            InventoryGui.instance.m_craftBonusChance = 0.1f;
            UnityEngine.Random.InitState(7);
            Time.time = 0f;
        }

        protected static Player Me => Player.m_localPlayer;
        internal static Config Settings => TalentedPlugin.Settings;
        protected static string[] Shown(string start) => MessageHud.instance.m_shown.Where(l => l.StartsWith(start)).ToArray();

        protected static float Progress(Skills.SkillType skill) => Me.GetSkills().GetSkill(skill).m_accumulator;

        /// <summary>Everything of this item lying in the world.</summary>
        protected static int OnGround(string name)
            => Object.FindObjectsOfType<ItemDrop>().Where(d => Utils.GetPrefabName(d.gameObject) == name).Sum(d => d.m_itemData.m_stack);

        protected static void ClearGround()
        {
            foreach (ItemDrop drop in Object.FindObjectsOfType<ItemDrop>()) Object.Destroy(drop.gameObject);
        }
    }
}
