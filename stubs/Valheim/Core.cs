// Stand-in for the game's own assembly (global namespace, members public as mods see them): its
// helpers, texts, console, messages, settings and the networked object store, plainly.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>The same number for the same text on every machine and every run.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    public string m_language = "English";
    readonly Dictionary<string, Dictionary<string, string>> m_words = new Dictionary<string, Dictionary<string, string>>();

    public void AddWord(string language, string key, string text)
    {
        if (!m_words.TryGetValue(language, out var words)) m_words[language] = words = new Dictionary<string, string>();
        words[key] = text;
    }

    /// <summary>Each $token with a text in the current language is replaced, texts within texts too.</summary>
    public string Localize(string text)
    {
        if (text == null || !m_words.TryGetValue(m_language, out var words)) return text;
        for (int pass = 0; pass < 4 && text.Contains("$"); pass++)
            text = Regex.Replace(text, @"\$([\w\-\.]+)", m => words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
        return text;
    }
}

/// <summary>The game console: a typed line runs the command its first word names.</summary>
public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    [NonSerialized] public List<string> m_chatBuffer = new List<string>();

    public class ConsoleCommand
    {
        public ConsoleCommand(string command, string description, Action<string[], Terminal> action)
        {
            Command = command;
            Description = description;
            Action = action;
        }
        public string Command { get; }
        public string Description { get; }
        public Action<string[], Terminal> Action { get; }
    }

    public void TryRunCommand(string text)
    {
        string[] args = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command)) command.Action(args, this);
        else Console.WriteLine("Unknown command: " + args[0]);
    }

    /// <summary>A line on the console's screen; the plug-in logs each of its own as well.</summary>
    public void AddString(string text) => m_chatBuffer.Add(text);
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { TopLeft = 1, Center = 2 }
    [NonSerialized] public List<string> m_shown = new List<string>();

    public void Awake() { instance = this; }

    /// <summary>
    /// The game draws these messages on its HUD; this stub prints a text line instead and keeps it
    /// in m_shown.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
        => Show((type == MessageType.Center ? "[centre] " : "[top left] ") + Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : ""));

    /// <summary>The slide-in card for an unlock.</summary>
    public void QueueUnlockMsg(Sprite icon, string topic, string description)
        => Show("[card] " + Localization.instance.Localize(topic) + " - " + Localization.instance.Localize(description));

    void Show(string line)
    {
        m_shown.Add(line);
        Console.WriteLine(line);
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_skillGainRate = 1f;
    public static float m_skillReductionRate = 1f;
    public static float m_foodRate = 1f;
    public float m_resourceRate = 1f;

    public void Awake() { instance = this; }

    public int ScaleDrops(GameObject drop, int amount) => Mathf.Max(1, Mathf.RoundToInt(amount * m_resourceRate));
}

public static class ZInput
{
    /// <summary>Buttons held, buttons pressed this frame and the wheel, set by the host's part.</summary>
    public static readonly HashSet<string> held = new HashSet<string>();
    public static readonly HashSet<string> pressed = new HashSet<string>();
    public static float scroll;

    public static bool GetButton(string name) => held.Contains(name);
    public static bool GetButtonDown(string name) => pressed.Contains(name);
    public static float GetMouseScrollWheel() => scroll;
}

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
}

/// <summary>A networked object's saved values, keyed by the stable hash of their names.</summary>
public class ZDO
{
    public int m_prefab;
    public Vector3 m_position;
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public void Set(string name, float value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, long value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, bool value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, string value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, long value) => m_values[hash] = value;

    T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
}

public class ZDOMan
{
    public static ZDOMan instance;
    static long s_sessionID;
    public readonly List<ZDO> m_objects = new List<ZDO>();

    public ZDOMan()
    {
        instance = this;
        s_sessionID = UnityEngine.Random.Range(1, int.MaxValue);
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_position = position, m_prefab = prefabHash };
        m_objects.Add(zdo);
        return zdo;
    }
}

/// <summary>Gives its object a ZDO when it wakes: the one it is loaded from, or a new one, or
/// none while network init is off (a placement ghost).</summary>
public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public static ZDO m_initZDO;
    [NonSerialized] ZDO m_zdo;

    public void Awake()
    {
        if (m_forceDisableInit) return;
        m_zdo = m_initZDO ?? ZDOMan.instance?.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    /// <summary>
    /// This stub does nothing here, whereas the game makes the local peer the ZDO's owner.
    /// </summary>
    public void ClaimOwnership() { }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    public void Awake() { instance = this; }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);

    /// <summary>Wakes a saved object again from its ZDO, as a loaded scene does.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = m_prefabs.FirstOrDefault(p => p != null && p.name.GetStableHashCode() == zdo.m_prefab);
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        try { return UnityEngine.Object.Instantiate(prefab, zdo.m_position, Quaternion.identity); }
        finally { ZNetView.m_initZDO = null; }
    }

    /// <summary>The game ends: every networked object goes.</summary>
    public void Shutdown()
    {
        foreach (ZNetView view in FindObjectsOfType<ZNetView>()) Destroy(view.gameObject);
    }
}

public class ZSyncTransform : MonoBehaviour
{
}

public class ZSFX : MonoBehaviour
{
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot)
        => m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null)
            .Select(e => UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
}
