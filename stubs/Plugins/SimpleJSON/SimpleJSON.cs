// Working replacement for the SimpleJSON library: written from its callers in src/.
// Parses JSON text into JSONNode trees (JSONClass objects, JSONArray arrays, JSONData leaves; empty
// text gives null) and writes them back as compact JSON text. Leaves keep their source text:
// strings are written quoted, numbers, true, false and null as they were read (null reads back as
// the text "null"). A missing key or index reads as a JSONLazyCreator that compares equal to null,
// whose Value is "", and which attaches itself to its parent once something is assigned to it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SimpleJSON
{
	public abstract class JSONNode
	{
		public virtual JSONNode this[int aIndex] { get { return null; } set { } }
		public virtual JSONNode this[string aKey] { get { return null; } set { } }
		public virtual string Value { get { return ""; } }
		public virtual int Count { get { return 0; } }

		public virtual void Add(string aKey, JSONNode aItem) { }
		public virtual void Add(JSONNode aItem) { Add("", aItem); }

		public int AsInt {
			// Text that is not an integer falls back to the double truncated toward zero, so "2.7"
			// gives 2 here, unlike SimpleJSON, where a failed int parse gives 0.
			get { int v; return int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : (int)AsDouble; }
		}
		public float AsFloat { get { return (float)AsDouble; } }
		public double AsDouble {
			get { double v; return double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0.0; }
		}
		/// <summary>true/false as written, else whether the value is a non-zero number (so "null" is false).</summary>
		public bool AsBool {
			// A non-empty text that is neither true/false nor a number, such as "yes", gives false
			// here, unlike SimpleJSON, where any non-empty value is true.
			get { bool v; return bool.TryParse(Value, out v) ? v : AsDouble != 0.0; }
		}
		public JSONArray AsArray { get { return this as JSONArray; } }
		public JSONClass AsObject { get { return this as JSONClass; } }

		public static implicit operator JSONNode(string s) { return new JSONData(s); }
		public static implicit operator string(JSONNode d) { return (d == null) ? null : d.Value; }

		public static bool operator ==(JSONNode a, object b)
		{
			if (b == null && a is JSONLazyCreator)
				return true;
			return ReferenceEquals(a, b);
		}
		public static bool operator !=(JSONNode a, object b) { return !(a == b); }
		public override bool Equals(object obj) { return ReferenceEquals(this, obj); }
		public override int GetHashCode() { return base.GetHashCode(); }

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			WriteTo(sb);
			return sb.ToString();
		}
		internal abstract void WriteTo(StringBuilder sb);

		internal static void Write(StringBuilder sb, JSONNode node)
		{
			if (ReferenceEquals(node, null))
				sb.Append("null");
			else
				node.WriteTo(sb);
		}

		internal static void WriteString(StringBuilder sb, string s)
		{
			sb.Append('"');
			foreach (char c in s) {
				switch (c) {
				case '"': sb.Append("\\\""); break;
				case '\\': sb.Append("\\\\"); break;
				case '\n': sb.Append("\\n"); break;
				case '\r': sb.Append("\\r"); break;
				case '\t': sb.Append("\\t"); break;
				case '\b': sb.Append("\\b"); break;
				case '\f': sb.Append("\\f"); break;
				default:
					if (c < ' ')
						sb.Append("\\u").Append(((int)c).ToString("x4"));
					else
						sb.Append(c);
					break;
				}
			}
			sb.Append('"');
		}

		public static JSONNode Parse(string aJSON)
		{
			if (string.IsNullOrEmpty(aJSON) || aJSON.Trim().Length == 0)
				return null;
			int i = 0;
			JSONNode node = ParseValue(aJSON, ref i);
			SkipSpace(aJSON, ref i);
			if (i < aJSON.Length)
				throw new FormatException("JSON: unexpected '" + aJSON[i] + "' at " + i);
			return node;
		}

		static void SkipSpace(string s, ref int i)
		{
			while (i < s.Length && char.IsWhiteSpace(s[i]))
				i++;
		}

		static JSONNode ParseValue(string s, ref int i)
		{
			SkipSpace(s, ref i);
			if (i >= s.Length)
				throw new FormatException("JSON: unexpected end");
			char c = s[i];
			if (c == '{') {
				JSONClass obj = new JSONClass();
				i++;
				SkipSpace(s, ref i);
				if (i < s.Length && s[i] == '}') {
					i++;
					return obj;
				}
				while (true) {
					SkipSpace(s, ref i);
					if (i >= s.Length || s[i] != '"')
						throw new FormatException("JSON: expected a key at " + i);
					string key = ParseString(s, ref i);
					SkipSpace(s, ref i);
					Expect(s, ref i, ':');
					obj.Add(key, ParseValue(s, ref i));
					SkipSpace(s, ref i);
					if (i < s.Length && s[i] == ',') {
						i++;
						continue;
					}
					Expect(s, ref i, '}');
					return obj;
				}
			}
			if (c == '[') {
				JSONArray arr = new JSONArray();
				i++;
				SkipSpace(s, ref i);
				if (i < s.Length && s[i] == ']') {
					i++;
					return arr;
				}
				while (true) {
					arr.Add(ParseValue(s, ref i));
					SkipSpace(s, ref i);
					if (i < s.Length && s[i] == ',') {
						i++;
						continue;
					}
					Expect(s, ref i, ']');
					return arr;
				}
			}
			if (c == '"')
				return new JSONData(ParseString(s, ref i));
			int start = i;
			while (i < s.Length && ",:]} \t\r\n".IndexOf(s[i]) < 0)
				i++;
			if (i == start)
				throw new FormatException("JSON: unexpected '" + c + "' at " + i);
			return new JSONData(s.Substring(start, i - start), false);
		}

		static void Expect(string s, ref int i, char c)
		{
			if (i >= s.Length || s[i] != c)
				throw new FormatException("JSON: expected '" + c + "' at " + i);
			i++;
		}

		static string ParseString(string s, ref int i)
		{
			StringBuilder sb = new StringBuilder();
			i++;
			while (true) {
				if (i >= s.Length)
					throw new FormatException("JSON: unterminated string");
				char c = s[i++];
				if (c == '"')
					return sb.ToString();
				if (c != '\\') {
					sb.Append(c);
					continue;
				}
				if (i >= s.Length)
					throw new FormatException("JSON: unterminated string");
				c = s[i++];
				switch (c) {
				case 'n': sb.Append('\n'); break;
				case 'r': sb.Append('\r'); break;
				case 't': sb.Append('\t'); break;
				case 'b': sb.Append('\b'); break;
				case 'f': sb.Append('\f'); break;
				case 'u':
					if (i + 4 > s.Length)
						throw new FormatException("JSON: bad \\u escape");
					sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier));
					i += 4;
					break;
				default: sb.Append(c); break;
				}
			}
		}
	}

	public class JSONArray : JSONNode, IEnumerable
	{
		List<JSONNode> m_List = new List<JSONNode>();

		public override JSONNode this[int aIndex] {
			get {
				if (aIndex < 0 || aIndex >= m_List.Count)
					return new JSONLazyCreator(this);
				return m_List[aIndex];
			}
			set {
				if (aIndex < 0 || aIndex >= m_List.Count)
					m_List.Add(value);
				else
					m_List[aIndex] = value;
			}
		}
		public override JSONNode this[string aKey] {
			get { return new JSONLazyCreator(this); }
			set { m_List.Add(value); }
		}
		public override int Count { get { return m_List.Count; } }
		public override void Add(string aKey, JSONNode aItem) { m_List.Add(aItem); }
		public IEnumerator<JSONNode> GetEnumerator() { return m_List.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

		internal override void WriteTo(StringBuilder sb)
		{
			sb.Append('[');
			for (int i = 0; i < m_List.Count; i++) {
				if (i > 0)
					sb.Append(',');
				Write(sb, m_List[i]);
			}
			sb.Append(']');
		}
	}

	public class JSONClass : JSONNode, IEnumerable
	{
		Dictionary<string, JSONNode> m_Dict = new Dictionary<string, JSONNode>();

		public override JSONNode this[string aKey] {
			get {
				JSONNode node;
				return m_Dict.TryGetValue(aKey, out node) ? node : new JSONLazyCreator(this, aKey);
			}
			set { m_Dict[aKey] = value; }
		}
		public override int Count { get { return m_Dict.Count; } }
		/// <summary>
		/// A null key is stored as "", and Add(item) on a JSONClass passes "", so each such add
		/// replaces the last one; SimpleJSON instead keeps each such item under a newly generated
		/// key.
		/// </summary>
		public override void Add(string aKey, JSONNode aItem) { m_Dict[aKey ?? ""] = aItem; }
		public IEnumerator<KeyValuePair<string, JSONNode>> GetEnumerator() { return m_Dict.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

		internal override void WriteTo(StringBuilder sb)
		{
			sb.Append('{');
			bool first = true;
			foreach (KeyValuePair<string, JSONNode> pair in m_Dict) {
				if (!first)
					sb.Append(',');
				first = false;
				WriteString(sb, pair.Key);
				sb.Append(':');
				Write(sb, pair.Value);
			}
			sb.Append('}');
		}
	}

	public class JSONData : JSONNode
	{
		string m_Data;
		bool m_Quoted;

		public JSONData(string aData) : this(aData, true) { }
		public JSONData(int aData) : this(aData.ToString(CultureInfo.InvariantCulture), false) { }
		internal JSONData(string aData, bool quoted) { m_Data = aData; m_Quoted = quoted; }

		public override string Value { get { return m_Data; } }

		/// <summary>
		/// Numbers, true, false and null read from text are written back unquoted here, unlike
		/// SimpleJSON's JSONData, which writes every value as a quoted string.
		/// </summary>
		internal override void WriteTo(StringBuilder sb)
		{
			if (m_Data == null)
				sb.Append("null");
			else if (m_Quoted)
				WriteString(sb, m_Data);
			else
				sb.Append(m_Data);
		}
	}

	internal class JSONLazyCreator : JSONNode
	{
		JSONNode m_Node;
		string m_Key;

		public JSONLazyCreator(JSONNode aNode) { m_Node = aNode; }
		public JSONLazyCreator(JSONNode aNode, string aKey) { m_Node = aNode; m_Key = aKey; }

		void Set(JSONNode aVal)
		{
			if (m_Key == null)
				m_Node.Add(aVal);
			else
				m_Node.Add(m_Key, aVal);
			m_Node = null;
		}

		public override JSONNode this[int aIndex] {
			get { return new JSONLazyCreator(this); }
			set {
				JSONArray tmp = new JSONArray();
				tmp.Add(value);
				Set(tmp);
			}
		}
		public override JSONNode this[string aKey] {
			get { return new JSONLazyCreator(this, aKey); }
			set {
				JSONClass tmp = new JSONClass();
				tmp.Add(aKey, value);
				Set(tmp);
			}
		}
		public override void Add(JSONNode aItem)
		{
			JSONArray tmp = new JSONArray();
			tmp.Add(aItem);
			Set(tmp);
		}
		public override void Add(string aKey, JSONNode aItem)
		{
			JSONClass tmp = new JSONClass();
			tmp.Add(aKey, aItem);
			Set(tmp);
		}

		public override bool Equals(object obj) { return obj == null || ReferenceEquals(this, obj); }
		public override int GetHashCode() { return 0; }
		internal override void WriteTo(StringBuilder sb) { sb.Append("null"); }
		public override string ToString() { return ""; }
	}

	public static class JSON
	{
		public static JSONNode Parse(string aJSON) { return JSONNode.Parse(aJSON); }
	}
}
