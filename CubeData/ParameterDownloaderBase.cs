/*
 * Adds typed reads over a parsed response table for downloaders built on AsyncDownloaderBase, plus
 * a helper that decodes hexadecimal character references in server text. Every lookup goes through
 * ResponseContainsKey, so missing keys, null values and the literal string "null" are all treated
 * as absent. m_responseParameters must be set before any accessor runs. Each Extract method writes
 * dest only on success and leaves it unchanged otherwise.
 */
using System;
using UnityEngine;
using System.Collections;

namespace CubeData
{
    public abstract class ParameterDownloaderBase : AsyncDownloaderBase
{
    protected System.Collections.Hashtable m_responseParameters;

    public ParameterDownloaderBase(CubeManager cubeManager, string category, NetworkAccess.Api api, string script)
        : base(cubeManager, category, api, script)
    {
        PollPeriod = 1;
    }

    /// <summary>
    /// Replaces each &amp;#xHH; reference with its character. For example, "A&amp;#x42;C" splits on
    /// "&amp;#x" into "A" and "42;C"; the "42" is read as 0x42 = 66 = 'B', and joining gives "ABC".
    /// Null or empty input gives an empty string, and only the hex form is handled. A piece with no
    /// ';', with ';' first, or with unparsable hex keeps its text but loses its "&amp;#x" prefix.
    /// </summary>
    public static string DecodeHtmlCharsHelper(string aText)
    {
        if (aText == null || aText.Equals(string.Empty))
        {
            return string.Empty;
        }

        string[] strList = aText.Split(new string[] { "&#x" }, System.StringSplitOptions.None);
        if (strList != null || strList.Equals(string.Empty))
        {
            // Starts at 1 because piece 0 is the text before the first reference.
            for (int i = 1; i < strList.Length; ++i)
            {
                int endPointer = strList[i].IndexOf(';');
                if (endPointer > 0)
                {
                    string stringToConvert = strList[i].Substring(0, endPointer);
                    try
                    {
                        int numberToConvert = System.Convert.ToInt32(stringToConvert, 16);
                        strList[i] = ((char)(numberToConvert)) + strList[i].Substring(endPointer + 1);
                    }
                    catch
                    {
                        //do nothing
                    }
                }
            }
            return string.Join(string.Empty, strList);
        }
        else 
        {
            return string.Empty;
        }
    }
    protected string DecodeHtmlChars(string aText)
    {
        return DecodeHtmlCharsHelper(aText);
    }



    /// <summary>
    /// Returns the value's text, or an empty string when ResponseContainsKey treats the key as
    /// absent.
    /// </summary>
    protected string GetLayerState(string key)
    {
        if (!ResponseContainsKey(key))
        {
            return string.Empty;
        }
        var objRef = m_responseParameters[key];
        return objRef.ToString();
    }

    /// <summary>
    /// The "null" check is case-sensitive, so "NULL" counts as present.
    /// </summary>
    protected bool ResponseContainsKey(string key)
    {
        if (!m_responseParameters.ContainsKey(key))
        {
            return false;
        }

        object objRef = m_responseParameters[key];
        if (objRef == null)
        {
            return false;
        }

        if (objRef is string)
        {
            var stringObjRef = (string)objRef;
            if (String.Compare(stringObjRef, "null", false) == 0)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Parsed with int.TryParse, so a value such as "12.0", or one beyond Int32 range, fails and
    /// leaves dest unchanged.
    /// </summary>
    protected bool ExtractInt32Parameter(string name, ref int dest)
    {
        if (ResponseContainsKey(name))
        {
            var text = m_responseParameters[name].ToString();
            int result = 0;
            if (int.TryParse(text, out result))
            {
                dest = result;
                return true;
            }
        }
        return false;
    }

    protected bool ExtractUInt32Parameter(string name, ref UInt32 dest)
    {
        if (ResponseContainsKey(name))
        {
            var text = m_responseParameters[name].ToString();
            UInt32 result = 0;
            if (uint.TryParse(text, out result))
            {
                dest = result;
                return true;
            }
        }
        return false;
    }

    protected bool ExtractInt64Parameter(string name, ref Int64 dest)
    {
        if (ResponseContainsKey(name))
        {
            var text = m_responseParameters[name].ToString();
            Int64 result = 0;
            if (Int64.TryParse(text, out result))
            {
                dest = result;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Converts and parses with the invariant culture, so "1,234.5" reads as 1234.5 whatever the
    /// device locale, and a boxed double keeps its '.' decimal point.
    /// </summary>
    protected bool ExtractFloatParameter(string name, ref float dest)
    {
        if (ResponseContainsKey(name))
        {
            var text = System.Convert.ToString(m_responseParameters[name], System.Globalization.CultureInfo.InvariantCulture);
            float result = 0;
            if (float.TryParse(text, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out result))
            {
                dest = result;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Same invariant-culture rules as ExtractFloatParameter, at double precision.
    /// </summary>
    protected bool ExtractDoubleParameter(string name, ref double dest)
    {
        if (ResponseContainsKey(name))
        {
            var text = System.Convert.ToString(m_responseParameters[name], System.Globalization.CultureInfo.InvariantCulture);
            double result = 0;
            if (double.TryParse(text, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out result))
            {
                dest = result;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Any present value succeeds, converted with ToString.
    /// </summary>
    protected bool ExtractStringParameter(string name, ref string dest)
    {
        if (ResponseContainsKey(name))
        {
            dest = m_responseParameters[name].ToString();
            return true;
        }
        return false;
    }
}
}
