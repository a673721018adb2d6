// Stand-in for the rest of the Unity engine the plug-in touches (UnityEngine, TMPro): sprites,
// asset bundles, particles and sound as bare components, colliders with a radius, the physics
// sphere query, layers and the keyboard state that the host's part sets.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Sprite : Object
    {
    }

    /// <summary>A Unity-built bundle can't be read without the engine, so none ever loads.</summary>
    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromMemory(byte[] binary) => null;
        public T LoadAsset<T>(string name) where T : Object => null;
    }

    public class AudioSource : Behaviour
    {
    }

    public class ParticleSystem : Component
    {
        public MainModule main = new MainModule();

        public class MainModule
        {
            public MinMaxCurve startDelay, startLifetime;
            public float duration;
            public bool loop;
        }

        public struct MinMaxCurve
        {
            public float constantMax;
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public float radius;
    }

    public static class Physics
    {
        /// <summary>Live colliders whose sphere reaches into this one, on a layer in the mask.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            int count = 0;
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (count == results.Length) break;
                if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (Vector3.Distance(collider.transform.position, position) <= radius + collider.radius)
                    results[count++] = collider;
            }
            return count;
        }
    }

    public static class LayerMask
    {
        static readonly string[] s_layers =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid",
            "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "smoke",
        };

        public static int NameToLayer(string layerName) => System.Array.IndexOf(s_layers, layerName);

        public static int GetMask(params string[] layerNames)
            => layerNames.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | (1 << i));
    }

    public enum KeyCode
    {
        None = 0,
        LeftAlt = 308,
    }

    /// <summary>The keys held down, set by the host's part.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => held.Contains(key);
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text = "";
        public UnityEngine.Color color = UnityEngine.Color.white;
    }
}
