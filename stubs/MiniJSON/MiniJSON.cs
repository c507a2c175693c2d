// Replaces the MiniJSON plug-in as the game calls it: jsonDecode gives Hashtables for JSON objects,
// ArrayLists for arrays, strings, doubles for numbers, booleans and null (null for text that is not
// JSON); jsonEncode writes such values back. The parsing and writing are handed on to the framework's
// System.Text.Json.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

public class MiniJSON
{
    static readonly JsonDocumentOptions options = new JsonDocumentOptions
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };

    public static object jsonDecode(string json)
    {
        if (json == null) return null;
        try
        {
            using (JsonDocument doc = JsonDocument.Parse(json, options))
                return Decode(doc.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    static object Decode(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                var table = new Hashtable();
                foreach (JsonProperty p in e.EnumerateObject()) table[p.Name] = Decode(p.Value);
                return table;
            case JsonValueKind.Array:
                var list = new ArrayList();
                foreach (JsonElement item in e.EnumerateArray()) list.Add(Decode(item));
                return list;
            case JsonValueKind.String: return e.GetString();
            case JsonValueKind.Number: return e.GetDouble();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            default: return null;
        }
    }

    /// <summary>The JSON text of json (dictionaries, lists, strings, numbers, booleans, null), or null
    /// when it holds a value of another kind.</summary>
    public static string jsonEncode(object json)
    {
        using (var stream = new MemoryStream())
        {
            using (var writer = new Utf8JsonWriter(stream))
                if (!Encode(writer, json)) return null;
            return Encoding.UTF8.GetString(stream.ToArray());
        }
    }

    static bool Encode(Utf8JsonWriter w, object value)
    {
        if (value == null) { w.WriteNullValue(); return true; }
        if (value is string) { w.WriteStringValue((string)value); return true; }
        if (value is char) { w.WriteStringValue(value.ToString()); return true; }
        if (value is bool) { w.WriteBooleanValue((bool)value); return true; }
        if (value is IDictionary)
        {
            w.WriteStartObject();
            foreach (DictionaryEntry e in (IDictionary)value)
            {
                w.WritePropertyName(Convert.ToString(e.Key, CultureInfo.InvariantCulture));
                if (!Encode(w, e.Value)) return false;
            }
            w.WriteEndObject();
            return true;
        }
        if (value is IEnumerable)
        {
            w.WriteStartArray();
            foreach (object item in (IEnumerable)value)
                if (!Encode(w, item)) return false;
            w.WriteEndArray();
            return true;
        }
        if (value is Enum) { w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); return true; }
        if (value is float || value is double)
        {
            w.WriteNumberValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
            return true;
        }
        if (value is IConvertible && value.GetType().IsPrimitive || value is decimal)
        {
            w.WriteNumberValue(Convert.ToDecimal(value, CultureInfo.InvariantCulture));
            return true;
        }
        return false;
    }
}
