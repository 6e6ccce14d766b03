/*
 * Stand-in for the game's data structures: JsonObject over Newtonsoft tokens, attribute trees that
 * write and read themselves as bytes, and the entity tag sets with their registry.
 */
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures;

/// <summary>
/// Keeps attributes as typed scalar wrappers in a dictionary. Trees are written as a count, then
/// each entry as a key, a one-byte kind and the value, and FromBytes reads that same layout back.
/// </summary>
public class JsonObject(JToken token) {
    public JToken Token => token;
    public JsonObject this[string key] => new(token is JObject o ? o[key] : null);
    public bool Exists => token != null && token.Type != JTokenType.Null;
    public float AsFloat(float def = 0) => Exists ? token.Value<float>() : def;
    public int AsInt(int def = 0) => Exists ? token.Value<int>() : def;
    public string AsString(string def = null) => Exists ? token.Value<string>() : def;
}

public interface IAttribute { }

public class ScalarAttribute<T>(T value) : IAttribute {
    public T value = value;
    public override string ToString() => value is float f ? f.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : $"{value}";
}
public class IntAttribute(int v) : ScalarAttribute<int>(v) { }
public class FloatAttribute(float v) : ScalarAttribute<float>(v) { }
public class DoubleAttribute(double v) : ScalarAttribute<double>(v) { }
public class BoolAttribute(bool v) : ScalarAttribute<bool>(v) { }
public class StringAttribute(string v) : ScalarAttribute<string>(v) { }
/// <summary>
/// Holds no values and has no constructor for them, unlike the game's, which keeps a given int
/// array; ToBytes here throws for it.
/// </summary>
public class IntArrayAttribute() : ScalarAttribute<int[]>([]) { }

public interface ITreeAttribute : IAttribute {
    int GetInt(string key, int def = 0);
    float GetFloat(string key, float def = 0);
    bool GetBool(string key, bool def = false);
    float? TryGetFloat(string key);
    void SetInt(string key, int value);
    void SetFloat(string key, float value);
    void SetBool(string key, bool value);
}

/// <summary>Ints, floats, doubles, bools, strings and subtrees under string keys.</summary>
public class TreeAttribute : ITreeAttribute {
    protected Dictionary<string, IAttribute> values = new();

    public IAttribute GetAttribute(string key) => values.GetValueOrDefault(key);
    public void SetAttribute(string key, IAttribute value) => values[key] = value;
    T Get<T>(string key, T def) => values.GetValueOrDefault(key) is ScalarAttribute<T> a ? a.value : def;
    public int GetInt(string key, int def = 0) => Get(key, def);
    public float GetFloat(string key, float def = 0) => Get(key, def);
    public double GetDouble(string key, double def = 0) => Get(key, def);
    public bool GetBool(string key, bool def = false) => Get(key, def);
    public string GetString(string key, string def = null) => Get(key, def);
    public float? TryGetFloat(string key) => values.GetValueOrDefault(key) is FloatAttribute a ? a.value : null;
    public ITreeAttribute GetTreeAttribute(string key) => values.GetValueOrDefault(key) as ITreeAttribute;
    public void SetInt(string key, int value) => values[key] = new IntAttribute(value);
    public void SetFloat(string key, float value) => values[key] = new FloatAttribute(value);
    public void SetDouble(string key, double value) => values[key] = new DoubleAttribute(value);
    public void SetBool(string key, bool value) => values[key] = new BoolAttribute(value);
    public void SetString(string key, string value) => values[key] = new StringAttribute(value);

    public void ToBytes(BinaryWriter w) {
        w.Write(values.Count);
        foreach (var (key, value) in values) {
            w.Write(key);
            switch (value) {
                case IntAttribute a: w.Write((byte)1); w.Write(a.value); break;
                case FloatAttribute a: w.Write((byte)2); w.Write(a.value); break;
                case DoubleAttribute a: w.Write((byte)3); w.Write(a.value); break;
                case BoolAttribute a: w.Write((byte)4); w.Write(a.value); break;
                case StringAttribute a: w.Write((byte)5); w.Write(a.value ?? ""); break;
                case TreeAttribute a: w.Write((byte)6); a.ToBytes(w); break;
                default: throw new NotSupportedException(value.GetType().Name);
            }
        }
    }

    public void FromBytes(BinaryReader r) {
        values.Clear();
        for (int n = r.ReadInt32(); n > 0; n--) {
            string key = r.ReadString();
            values[key] = r.ReadByte() switch {
                1 => new IntAttribute(r.ReadInt32()),
                2 => new FloatAttribute(r.ReadSingle()),
                3 => new DoubleAttribute(r.ReadDouble()),
                4 => new BoolAttribute(r.ReadBoolean()),
                5 => new StringAttribute(r.ReadString()),
                _ => ReadTree(r),
            };
        }
    }

    static TreeAttribute ReadTree(BinaryReader r) { var t = new TreeAttribute(); t.FromBytes(r); return t; }

    public override string ToString() => "{" + string.Join(", ", values.Select(p => $"{p.Key}: {p.Value}")) + "}";
}

/// <summary>A tree whose changes are sent to clients; here every tree is sent whole each tick, so marking is a no-op.</summary>
public class SyncedTreeAttribute : TreeAttribute {
    public void MarkPathDirty(string path) { }
    public void MarkAllDirty() { }
}

/// <summary>A set of up to 64 registered tags.</summary>
public struct TagSetFast {
    ulong bits;
    public static readonly TagSetFast Empty = default;
    public static TagSetFast operator |(TagSetFast a, TagSetFast b) => new() { bits = a.bits | b.bits };
    public bool Overlaps(ref TagSetFast other) => (bits & other.bits) != 0;
    internal static TagSetFast Of(int index) => new() { bits = 1UL << index };
}

public enum TagRegistryError { None, NotFound }

/// <summary>Knows the tags that the loaded entity types carry.</summary>
public class EntityTagRegistry {
    readonly List<string> tags = new();

    public TagSetFast Register(IEnumerable<string> names) {
        TagSetFast set = TagSetFast.Empty;
        foreach (string name in names) {
            if (!tags.Contains(name)) tags.Add(name);
            set |= TagSetFast.Of(tags.IndexOf(name));
        }
        return set;
    }

    public TagRegistryError TryCreateTagSet(ref TagSetFast set, string tag) {
        int index = tags.IndexOf(tag);
        if (index < 0) return TagRegistryError.NotFound;
        set = TagSetFast.Of(index);
        return TagRegistryError.None;
    }
}
