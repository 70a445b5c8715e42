// Stand-in for UnityEngine's JsonUtility (the engine can't be had here): a real JSON parser that fills the serialized fields of plain classes and structs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static class JsonUtility
    {
        /// <summary>
        /// Fills public fields and [SerializeField] private ones (not [NonSerialized]) of T: strings, numbers, bools,
        /// enums as numbers, arrays and List&lt;T&gt;, nested [Serializable] classes and structs (Color, Vector3...).
        /// Objects are made with their constructor, so a field whose key is absent (or null, or of another kind)
        /// keeps its initialiser. Unknown keys are ignored; text that isn't JSON throws ArgumentException.
        /// </summary>
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default;
            var parser = new Parser(json);
            object tree = parser.ParseDocument();
            if (!(tree is Dictionary<string, object> obj)) throw new ArgumentException("JSON must represent an object type.");
            return (T)Fill(typeof(T), obj);
        }

        private static object Fill(Type type, Dictionary<string, object> obj)
        {
            object target = Activator.CreateInstance(type, true);
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false))) continue;
                    if (!obj.TryGetValue(f.Name, out object value)) continue;
                    if (Convert(f.FieldType, value, out object converted)) f.SetValue(target, converted);
                }
            }
            return target;
        }

        private static bool Convert(Type type, object value, out object result)
        {
            result = null;
            if (value == null) return false;
            if (type == typeof(string))
            {
                result = value as string;
                return result != null;
            }
            if (type == typeof(bool))
            {
                if (!(value is bool)) return false;
                result = value;
                return true;
            }
            if (type.IsEnum || type.IsPrimitive || type == typeof(decimal))
            {
                if (!(value is double d)) return false;
                Type numeric = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
                if (numeric == typeof(char)) return false;
                object n = numeric == typeof(float) || numeric == typeof(double) || numeric == typeof(decimal)
                    ? System.Convert.ChangeType(d, numeric, CultureInfo.InvariantCulture)
                    : System.Convert.ChangeType(Math.Truncate(d), numeric, CultureInfo.InvariantCulture);
                result = type.IsEnum ? Enum.ToObject(type, n) : n;
                return true;
            }
            // Arrays and lists nest here to any depth, such as int[][] or List<List<int>>. Unity's
            // serializer does not handle nested containers like these and skips such fields.
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                if (!(value is List<object> items)) return false;
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
                // An item of another kind takes the element's default, so the indices stay where they were.
                foreach (var item in items)
                    list.Add(Convert(element, item, out object e) ? e : Default(element));
                if (!type.IsArray)
                {
                    result = list;
                    return true;
                }
                var array = Array.CreateInstance(element, list.Count);
                list.CopyTo(array, 0);
                result = array;
                return true;
            }
            // Engine objects are references to assets, which JSON can't carry here.
            if (typeof(Object).IsAssignableFrom(type) || typeof(Delegate).IsAssignableFrom(type)) return false;
            if (!type.IsValueType && !type.IsDefined(typeof(SerializableAttribute), false)) return false;
            if (!(value is Dictionary<string, object> obj)) return false;
            result = Fill(type, obj);
            return true;
        }

        private static object Default(Type type) => type.IsValueType ? Activator.CreateInstance(type) : null;

        // Objects become Dictionary<string, object>, arrays List<object>, numbers double.
        private sealed class Parser
        {
            private readonly string s;
            private int i;

            public Parser(string text) => s = text;

            public object ParseDocument()
            {
                object value = Value();
                Space();
                if (i < s.Length) Fail("unexpected text after the value");
                return value;
            }

            private object Value()
            {
                Space();
                if (i >= s.Length) Fail("unexpected end");
                char c = s[i];
                switch (c)
                {
                    case '{': return Obj();
                    case '[': return Arr();
                    case '"': return Str();
                    case 't': Word("true"); return true;
                    case 'f': Word("false"); return false;
                    case 'n': Word("null"); return null;
                }
                if (c == '-' || (c >= '0' && c <= '9')) return Num();
                Fail("unexpected '" + c + "'");
                return null;
            }

            private Dictionary<string, object> Obj()
            {
                var obj = new Dictionary<string, object>();
                i++;
                Space();
                if (Peek('}')) { i++; return obj; }
                while (true)
                {
                    Space();
                    if (!Peek('"')) Fail("expected a key");
                    string key = Str();
                    Space();
                    Expect(':');
                    obj[key] = Value();
                    Space();
                    if (Peek(',')) { i++; continue; }
                    Expect('}');
                    return obj;
                }
            }

            private List<object> Arr()
            {
                var list = new List<object>();
                i++;
                Space();
                if (Peek(']')) { i++; return list; }
                while (true)
                {
                    list.Add(Value());
                    Space();
                    if (Peek(',')) { i++; continue; }
                    Expect(']');
                    return list;
                }
            }

            private string Str()
            {
                var sb = new StringBuilder();
                i++;
                while (true)
                {
                    if (i >= s.Length) Fail("unterminated string");
                    char c = s[i++];
                    if (c == '"') return sb.ToString();
                    if (c != '\\') { sb.Append(c); continue; }
                    if (i >= s.Length) Fail("unterminated string");
                    char e = s[i++];
                    switch (e)
                    {
                        case '"': case '\\': case '/': sb.Append(e); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            int code = 0;
                            if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                                Fail("bad \\u escape");
                            sb.Append((char)code);
                            i += 4;
                            break;
                        default: Fail("bad escape"); break;
                    }
                }
            }

            private double Num()
            {
                int start = i;
                while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
                if (!double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    Fail("bad number");
                return d;
            }

            private void Word(string word)
            {
                if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) Fail("unexpected text");
                i += word.Length;
            }

            private void Space() { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
            private bool Peek(char c) => i < s.Length && s[i] == c;

            private void Expect(char c)
            {
                if (!Peek(c)) Fail("expected '" + c + "'");
                i++;
            }

            private void Fail(string what) => throw new ArgumentException("JSON parse error at " + i + ": " + what);
        }
    }
}
