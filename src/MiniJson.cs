/*
 * Parses JSON by recursive descent over one string and one index passed by ref. Parse starts Value
 * at 0, and Value picks a branch from the first non-whitespace character: object, array, string,
 * literal or number. Str reads every quoted string, both keys and values. Each routine leaves the
 * index just past what it read, so the caller skips whitespace and checks the next delimiter
 * itself. Any error throws an Exception with a message, and no partial result is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GT3PoseKit
{
    /// <summary>
    /// A small JSON reader that turns text into plain .NET values
    /// (dictionaries, lists, strings, doubles, bools and null).  It only reads.
    /// </summary>
    public static class MiniJson
    {
        public static object Parse(string s)
        {
            int i = 0;
            object v = Value(s, ref i);
            Ws(s, ref i);
            // Text left after the value fails the whole parse, so "{}x" throws even though the
            // object itself was read.
            if (i != s.Length) throw new Exception("unexpected text after the JSON");
            return v;
        }

        static void Ws(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++;
        }

        static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            // Empty or whitespace-only input ends up here and throws.
            if (i >= s.Length) throw new Exception("the JSON ends early");
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                i++;
                Ws(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (true)
                {
                    Ws(s, ref i);
                    string k = Str(s, ref i);
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw new Exception("expected ':' in the JSON");
                    i++;
                    // A repeated key does not throw; the indexer keeps the last value read for it.
                    d[k] = Value(s, ref i);
                    Ws(s, ref i);
                    // After a comma the loop expects another key, so a trailing comma as in
                    // {"a":1,} makes Str throw "expected a string".
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    break;
                }
                if (i >= s.Length || s[i] != '}') throw new Exception("expected ',' or '}' in the JSON");
                i++;
                return d;
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++;
                Ws(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Value(s, ref i));
                    Ws(s, ref i);
                    // A trailing comma as in [1,] sends Value to ']', which the number scan
                    // rejects as an unexpected character.
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    break;
                }
                if (i >= s.Length || s[i] != ']') throw new Exception("expected ',' or ']' in the JSON");
                i++;
                return l;
            }
            if (c == '"') return Str(s, ref i);
            // Literals are matched as prefixes only, so in [truex] the word true is taken and the
            // parse then fails at x, at the array check.
            if (string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }

            // everything else is a number
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (start == i) throw new Exception("unexpected character in the JSON");
            // The scan accepts any run of these characters and leaves the checking to
            // double.Parse, so "1.2.3" throws a FormatException from here rather than one of the
            // messages above.
            return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static string Str(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') throw new Exception("expected a string in the JSON");
            i++;
            StringBuilder b = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return b.ToString();
                if (c == '\\')
                {
                    // A backslash as the last character leaves the loop and reaches the "isn't
                    // closed" error.
                    if (i >= s.Length) break;
                    char e = s[i++];
                    switch (e)
                    {
                        case 'n': b.Append('\n'); break;
                        case 't': b.Append('\t'); break;
                        case 'r': b.Append('\r'); break;
                        case 'b': b.Append('\b'); break;
                        case 'f': b.Append('\f'); break;
                        case 'u':
                            if (i + 4 > s.Length) throw new Exception("bad escape in the JSON");
                            // Exactly four characters are read as hex; a non-hex digit among them
                            // throws a FormatException.
                            b.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            i += 4;
                            break;
                        // Unknown escapes such as \q are kept as the bare letter rather than
                        // rejected.
                        default: b.Append(e); break;   // also covers \" \\ \/
                    }
                }
                else b.Append(c);
            }
            throw new Exception("a string in the JSON isn't closed");
        }
    }
}
