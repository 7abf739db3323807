// Stand-in for the third-party MiniJSON, handing on to System.Text.Json: objects as Hashtable, arrays as ArrayList, numbers as double.
using System;
using System.Collections;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

public static class MiniJSON
{
    private static readonly JsonSerializerOptions s_options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static object jsonDecode(string json)
    {
        if (json == null)
        {
            return null;
        }
        int end = 0;
        return jsonDecode(Encoding.UTF8.GetBytes(json), ref end);
    }

    // Parses the JSON value at the start of data; endIndex is set just past it (past the closing '}' of an object).
    public static object jsonDecode(byte[] data, ref int endIndex)
    {
        if (data == null)
        {
            return null;
        }
        try
        {
            Utf8JsonReader reader = new Utf8JsonReader(data, false, default(JsonReaderState));
            using (JsonDocument document = JsonDocument.ParseValue(ref reader))
            {
                endIndex = (int)reader.BytesConsumed;
                return Convert(document.RootElement);
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static string jsonEncode(object json)
    {
        try
        {
            return JsonSerializer.Serialize(json, s_options);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static object Convert(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                Hashtable table = new Hashtable();
                foreach (JsonProperty p in e.EnumerateObject())
                {
                    table[p.Name] = Convert(p.Value);
                }
                return table;
            case JsonValueKind.Array:
                ArrayList list = new ArrayList();
                foreach (JsonElement item in e.EnumerateArray())
                {
                    list.Add(Convert(item));
                }
                return list;
            case JsonValueKind.String:
                return e.GetString();
            case JsonValueKind.Number:
                return e.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            default:
                return null;
        }
    }
}
