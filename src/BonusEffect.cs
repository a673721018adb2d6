/*
 * Provides the visual played when a lucky bonus roll pays out. Load reads an asset bundle embedded
 * in this assembly, takes its effect prefab, strips its network components and works out how long
 * each instance must live. If that prefab is missing, Resolve borrows the first bonus-yield effect
 * it finds on a pickable prefab once the scene's prefab list exists. Play spawns the bundle prefab
 * and destroys it after the computed time, or else creates the borrowed effect with its sound
 * removed.
 */
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace LorsaVel.Talented
{
    internal static class BonusEffect
    {
        private const string BundleName = "talented";
        private const string PrefabName = "vfx_Bonus_Roll";

        /// <summary>
        /// s_fallback is only used while s_prefab is null.
        /// </summary>
        private static AssetBundle s_bundle;
        private static GameObject s_prefab;
        private static float s_lifetime;
        private static EffectList s_fallback;

        internal static void Load()
        {
            // A load that throws is logged and then falls through to the null-prefab check, which
            // leaves Play on the fallback path.
            try
            {
                s_bundle = LoadBundle();
                s_prefab = s_bundle == null ? null : s_bundle.LoadAsset<GameObject>(PrefabName);
            }
            catch (Exception ex)
            {
                TalentedPlugin.Log.LogWarning($"could not load the talented bundle: {ex.Message}");
            }

            if (s_prefab == null)
            {
                TalentedPlugin.Log.LogWarning($"{PrefabName} not found in the talented bundle - falling back to vanilla's bonus-yield effect");
                return;
            }

            Strip(s_prefab);
            s_lifetime = LifetimeOf(s_prefab);

            TalentedPlugin.Log.LogInfo($"bonus effect: {PrefabName}, cleaned up after {s_lifetime:0.#}s");
        }

        private static AssetBundle LoadBundle()
        {
            Assembly self = Assembly.GetExecutingAssembly();
            string name = null;
            // Matches by suffix and takes the first resource whose name ends with the bundle name.
            foreach (string candidate in self.GetManifestResourceNames())
                if (candidate.EndsWith(BundleName, StringComparison.Ordinal))
                {
                    name = candidate;
                    break;
                }

            if (name == null)
            {
                TalentedPlugin.Log.LogWarning($"no embedded resource named {BundleName} - was the bundle built before this DLL was compiled?");
                return null;
            }

            using (Stream stream = self.GetManifestResourceStream(name))
            {
                if (stream == null)
                    return null;

                // Stream.Read may return fewer bytes than requested, so reading repeats until the
                // buffer is full or the stream ends.
                byte[] bytes = new byte[stream.Length];
                int offset = 0;
                while (offset < bytes.Length)
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read <= 0)
                        break;
                    offset += read;
                }

                return AssetBundle.LoadFromMemory(bytes);
            }
        }

        /// <summary>
        /// Destroys every network-sync and net-view component on the prefab asset itself, so
        /// instances made by Play carry neither component.
        /// </summary>
        private static void Strip(GameObject prefab)
        {
            foreach (ZSyncTransform sync in prefab.GetComponentsInChildren<ZSyncTransform>(true))
                UnityEngine.Object.DestroyImmediate(sync, true);

            foreach (ZNetView view in prefab.GetComponentsInChildren<ZNetView>(true))
                UnityEngine.Object.DestroyImmediate(view, true);
        }

        private static float LifetimeOf(GameObject prefab)
        {
            float lifetime = 0f;
            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                // The last particle appears after the start delay plus the duration (unless the
                // system loops) and then lives its start lifetime, each taken at its upper bound.
                // For example, a delay of 0.5, a duration of 1 and a lifetime of 2 give 3.5.
                float reach = main.startDelay.constantMax + (main.loop ? 0f : main.duration) + main.startLifetime.constantMax;
                if (reach > lifetime)
                    lifetime = reach;
            }

            // One second of margin is added; if there are no particle systems or the reach is
            // zero, 5 seconds is used.
            return lifetime <= 0f ? 5f : lifetime + 1f;
        }

        internal static void Resolve(ZNetScene scene)
        {
            // Skipped when the bundle prefab loaded, because the fallback is then never used.
            if (scene == null || s_prefab != null)
                return;

            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null)
                    continue;

                Pickable pickable = prefab.GetComponent<Pickable>();
                EffectList.EffectData[] effects = pickable?.m_bonusEffect?.m_effectPrefabs;
                if (effects == null || effects.Length == 0)
                    continue;

                // The first pickable whose bonus effect lists at least one prefab wins; later
                // matches are ignored.
                s_fallback = pickable.m_bonusEffect;

                if (TalentedPlugin.Settings.LogBonusRolls.Value)
                    TalentedPlugin.Log.LogInfo($"bonus effect taken from {prefab.name}: {Describe(effects)}");
                return;
            }

            TalentedPlugin.Log.LogWarning("no bonus-yield effect found in this game's prefabs - lucky rolls will be invisible");
        }

        internal static void Play(Vector3 pos)
        {
            if (s_prefab != null)
            {
                // The instance is set to be destroyed after s_lifetime seconds.
                UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(s_prefab, pos, Quaternion.identity), s_lifetime);
                return;
            }

            // With neither a prefab nor a fallback, nothing is shown.
            GameObject[] spawned = s_fallback?.Create(pos, Quaternion.identity);
            if (spawned == null)
                return;

            foreach (GameObject instance in spawned)
                Silence(instance);
        }

        /// <summary>
        /// Removes every ZSFX and AudioSource under each created instance, so the borrowed effect
        /// plays without sound.
        /// </summary>
        private static void Silence(GameObject instance)
        {
            if (instance == null)
                return;

            foreach (ZSFX sfx in instance.GetComponentsInChildren<ZSFX>(true))
                UnityEngine.Object.Destroy(sfx);
            foreach (AudioSource source in instance.GetComponentsInChildren<AudioSource>(true))
                UnityEngine.Object.Destroy(source);
        }

        /// <summary>
        /// Joins the listed effect prefab names with commas and skips null entries; it is used only
        /// in the log.
        /// </summary>
        private static string Describe(EffectList.EffectData[] effects)
        {
            string names = "";
            foreach (EffectList.EffectData data in effects)
            {
                if (data?.m_prefab == null)
                    continue;
                names += names.Length == 0 ? data.m_prefab.name : $", {data.m_prefab.name}";
            }

            return names;
        }
    }
}
