// Stand-in for the third-party MiniJSON: objects as Hashtable, arrays as ArrayList, numbers as double.
using System;
using System.Collections;
using System.Globalization;
using System.Text;

public static class MiniJSON
{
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
        int i = 0;
        try
        {
            object value = ParseValue(data, ref i);
            endIndex = i;
            return value;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static string jsonEncode(object json)
    {
        StringBuilder sb = new StringBuilder();
        return Encode(json, sb) ? sb.ToString() : null;
    }

    private static void SkipSpace(byte[] d, ref int i)
    {
        while (i < d.Length && (d[i] == ' ' || d[i] == '\t' || d[i] == '\n' || d[i] == '\r'))
        {
            i++;
        }
    }

    private static object ParseValue(byte[] d, ref int i)
    {
        SkipSpace(d, ref i);
        byte c = d[i];
        if (c == '{')
        {
            Hashtable table = new Hashtable();
            i++;
            SkipSpace(d, ref i);
            if (d[i] == '}')
            {
                i++;
                return table;
            }
            while (true)
            {
                SkipSpace(d, ref i);
                if (d[i] != '"')
                {
                    throw new FormatException();
                }
                string key = ParseString(d, ref i);
                SkipSpace(d, ref i);
                if (d[i++] != ':')
                {
                    throw new FormatException();
                }
                table[key] = ParseValue(d, ref i);
                SkipSpace(d, ref i);
                c = d[i++];
                if (c == '}')
                {
                    return table;
                }
                if (c != ',')
                {
                    throw new FormatException();
                }
            }
        }
        if (c == '[')
        {
            ArrayList list = new ArrayList();
            i++;
            SkipSpace(d, ref i);
            if (d[i] == ']')
            {
                i++;
                return list;
            }
            while (true)
            {
                list.Add(ParseValue(d, ref i));
                SkipSpace(d, ref i);
                c = d[i++];
                if (c == ']')
                {
                    return list;
                }
                if (c != ',')
                {
                    throw new FormatException();
                }
            }
        }
        if (c == '"')
        {
            return ParseString(d, ref i);
        }
        if (Word(d, ref i, "true"))
        {
            return true;
        }
        if (Word(d, ref i, "false"))
        {
            return false;
        }
        if (Word(d, ref i, "null"))
        {
            return null;
        }
        int start = i;
        while (i < d.Length && "+-.0123456789eE".IndexOf((char)d[i]) >= 0)
        {
            i++;
        }
        return double.Parse(Encoding.ASCII.GetString(d, start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    private static bool Word(byte[] d, ref int i, string word)
    {
        if (i + word.Length > d.Length || Encoding.ASCII.GetString(d, i, word.Length) != word)
        {
            return false;
        }
        i += word.Length;
        return true;
    }

    private static string ParseString(byte[] d, ref int i)
    {
        StringBuilder sb = new StringBuilder();
        int run = ++i;
        while (d[i] != '"')
        {
            if (d[i] != '\\')
            {
                i++;
                continue;
            }
            sb.Append(Encoding.UTF8.GetString(d, run, i - run));
            char e = (char)d[i + 1];
            i += 2;
            switch (e)
            {
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'u':
                    sb.Append((char)int.Parse(Encoding.ASCII.GetString(d, i, 4), NumberStyles.HexNumber));
                    i += 4;
                    break;
                default: sb.Append(e); break;
            }
            run = i;
        }
        sb.Append(Encoding.UTF8.GetString(d, run, i - run));
        i++;
        return sb.ToString();
    }

    private static bool Encode(object value, StringBuilder sb)
    {
        if (value == null)
        {
            sb.Append("null");
        }
        else if (value is string || value is char)
        {
            sb.Append('"');
            foreach (char c in value.ToString())
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ' || c > '~')
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
        }
        else if (value is bool)
        {
            sb.Append((bool)value ? "true" : "false");
        }
        else if (value is IDictionary)
        {
            IDictionary dict = (IDictionary)value;
            sb.Append('{');
            bool first = true;
            foreach (DictionaryEntry entry in dict)
            {
                if (!first)
                {
                    sb.Append(',');
                }
                first = false;
                if (!Encode(entry.Key.ToString(), sb))
                {
                    return false;
                }
                sb.Append(':');
                if (!Encode(entry.Value, sb))
                {
                    return false;
                }
            }
            sb.Append('}');
        }
        else if (value is IList)
        {
            sb.Append('[');
            bool first = true;
            foreach (object item in (IList)value)
            {
                if (!first)
                {
                    sb.Append(',');
                }
                first = false;
                if (!Encode(item, sb))
                {
                    return false;
                }
            }
            sb.Append(']');
        }
        else if (value is IConvertible && !(value is DateTime))
        {
            sb.Append(Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture));
        }
        else
        {
            return false;
        }
        return true;
    }
}
