using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using BepInEx.Logging;

namespace LorsaVel.Talented {
  /// <summary>
  /// With VersionStrictness.Minor, client and server must agree on the major and minor numbers of
  /// this version.
  /// </summary>
  [BepInPlugin(Guid, "Talented", "1.0.4")]
  [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
  [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
  public class TalentedPlugin : BaseUnityPlugin {
    public const string Guid = "lorsavel.talented";

    internal static ManualLogSource Log;
    internal static Config Settings;

    void Awake() {
      Log = Logger;
      // Log and Settings are set before PatchAll, since patched code and the registrations below
      // read them.
      Settings = new Config(Config);

      var harmony = new Harmony(Guid);
      harmony.PatchAll();

      // 'talented_skills' is always available, with or without admin. It only
      // reads, so Talented has no business telling people they cannot type it.
      CommandManager.Instance.AddConsoleCommand(new SkillsCommand());
      CommandManager.Instance.AddConsoleCommand(new FoodCommand());

      SkillText.Register();
      PathSkill.Register();
      BonusEffect.Load();
    }
  }
}
