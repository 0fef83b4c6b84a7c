/*
 * Parses JSON text into plain .NET objects with a recursive-descent Reader that moves one cursor
 * through a single string. Parse skips leading space, reads one value, and then requires that only
 * whitespace or NUL padding follows it. Value picks Object, Array, String, Number or a literal
 * word from the first character. Object and Array call back into Value for each member, so the
 * recursion is as deep as the nesting in the input. Parse errors are FormatExceptions that carry
 * the cursor position, and the Int helpers turn the parsed doubles into ints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SyroNor;

public partial class Core
{
    // A small JSON reader for the GLB loader. Objects become Dictionary<string, object>, arrays
    // List<object>, numbers double, and strings, true/false and null themselves.
    internal static class MiniJson
    {
        public static object Parse(string json)
        {
            // A null input gives null, but an empty or all-space string throws "unexpected end"
            // from Value.
            if (json == null) return null;
            var r = new Reader(json);
            r.SkipSpace();
            object value = r.Value();
            r.SkipSpace();
            // GLB pads the JSON chunk with spaces; anything else after the value is an error.
            if (!r.End) throw r.Error("text after the JSON value");
            return value;
        }

        // A whole number from a parsed value.
        public static int Int(object value)
        {
            switch (value)
            {
                // The cast truncates toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
                case double d: return (int)d;
                case int i: return i;
                case long l: return (int)l;
                case string s: return int.Parse(s, CultureInfo.InvariantCulture);
                case null: throw new FormatException("JSON: a number is missing");
                default: return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
        }

        // The number under key, or 0 when the object has no such key (glTF's default offsets).
        public static int Int(Dictionary<string, object> obj, string key)
        {
            // A key that is present but holds JSON null also gives 0.
            return obj != null && obj.TryGetValue(key, out object v) && v != null ? Int(v) : 0;
        }

        private sealed class Reader
        {
            private readonly string s;
            /// <summary>
            /// Cursor into s that every Reader method shares; each method leaves it just past what
            /// it consumed.
            /// </summary>
            private int i;

            public Reader(string text) { s = text; }

            public bool End => i >= s.Length;

            public Exception Error(string what) => new FormatException($"JSON: {what} at {i}");

            public void SkipSpace()
            {
                // The GLB chunk may also end in NUL padding from some exporters.
                while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '\0')) i++;
            }

            public object Value()
            {
                if (End) throw Error("unexpected end");
                char c = s[i];
                switch (c)
                {
                    case '{': return Object();
                    case '[': return Array();
                    case '"': return String();
                    // Word checks the whole literal, so "tru" or "nul" throws instead of matching
                    // on the first letter.
                    case 't': Word("true"); return true;
                    case 'f': Word("false"); return false;
                    case 'n': Word("null"); return null;
                    default:
                        if (c == '-' || (c >= '0' && c <= '9')) return Number();
                        throw Error("unexpected '" + c + "'");
                }
            }

            private Dictionary<string, object> Object()
            {
                var obj = new Dictionary<string, object>();
                i++; // {
                SkipSpace();
                // An empty object returns here, so the loop can always demand a key; "{"a":1,}"
                // still throws "expected a key" after the comma.
                if (!End && s[i] == '}') { i++; return obj; }
                while (true)
                {
                    SkipSpace();
                    if (End || s[i] != '"') throw Error("expected a key");
                    string key = String();
                    SkipSpace();
                    Expect(':');
                    SkipSpace();
                    // A duplicate key replaces the earlier value, so the last one wins.
                    obj[key] = Value();
                    SkipSpace();
                    if (End) throw Error("unexpected end in an object");
                    if (s[i] == ',') { i++; continue; }
                    if (s[i] == '}') { i++; return obj; }
                    throw Error("expected ',' or '}'");
                }
            }

            private List<object> Array()
            {
                var list = new List<object>();
                i++; // [
                SkipSpace();
                if (!End && s[i] == ']') { i++; return list; }
                while (true)
                {
                    SkipSpace();
                    // A trailing comma, as in "[1,]", reaches Value at ']' and throws "unexpected
                    // ']'".
                    list.Add(Value());
                    SkipSpace();
                    if (End) throw Error("unexpected end in an array");
                    if (s[i] == ',') { i++; continue; }
                    if (s[i] == ']') { i++; return list; }
                    throw Error("expected ',' or ']'");
                }
            }

            private string String()
            {
                i++; // opening quote
                var sb = new StringBuilder();
                while (true)
                {
                    if (End) throw Error("unterminated string");
                    // Raw control characters inside a string are appended as they are, not
                    // rejected.
                    char c = s[i++];
                    if (c == '"') return sb.ToString();
                    if (c != '\\') { sb.Append(c); continue; }
                    if (End) throw Error("unterminated escape");
                    char e = s[i++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            // Surrogate pairs arrive as two \u escapes and join up in the builder.
                            if (i + 4 > s.Length) throw Error("short \\u escape");
                            sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            i += 4;
                            break;
                        default: throw Error("bad escape '\\" + e + "'");
                    }
                }
            }

            private double Number()
            {
                int start = i;
                // The scan takes any run of digits, signs, dots and exponents, and double.TryParse
                // then judges it: "1.5e3" gives 1500, "1-2" throws, and a leading zero as in "01"
                // passes as 1.
                if (s[i] == '-') i++;
                while (i < s.Length && "0123456789+-.eE".IndexOf(s[i]) >= 0) i++;
                string text = s.Substring(start, i - start);
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    throw Error("bad number '" + text + "'");
                return d;
            }

            private void Word(string word)
            {
                // Near the end of the text, fewer than word.Length characters remain, so the
                // ordinal compare differs and the method throws.
                if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) throw Error("expected " + word);
                i += word.Length;
            }

            private void Expect(char c)
            {
                // Used only for the ':' between a key and its value.
                if (End || s[i] != c) throw Error("expected '" + c + "'");
                i++;
            }
        }
    }
}
