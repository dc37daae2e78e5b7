using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Welremex.JSON
{
	/// <summary>
	/// One node of a JSON tree: an object (named children in insertion order), an array, or a value.
	/// A value keeps its text (null for a JSON null); numbers and bools are written bare, strings quoted.
	/// </summary>
	public class JSONNode
	{
		NodeType type;
		Dictionary<string, JSONNode> children;
		List<JSONNode> items;
		string valueText;
		bool valueIsString;

		public JSONNode(NodeType type) {
			SetType(type);
		}

		void SetType(NodeType type) {
			this.type = type;
			children = type == NodeType.Object ? new Dictionary<string, JSONNode>() : null;
			items = type == NodeType.Array ? new List<JSONNode>() : null;
		}

		/// <summary>Number of children of an object or array.</summary>
		public int ChildCount {
			get { return type == NodeType.Object ? children.Count : (type == NodeType.Array ? items.Count : 0); }
		}

		public JSONNode this[string key] {
			get { return children[key]; }
			set { children[key] = value; }
		}

		public JSONNode this[int index] {
			get { return items[index]; }
		}

		/// <summary>Turns this node into a value node holding value.</summary>
		public JSONNode SetAs<T>(T value) {
			SetType(NodeType.Value);
			object obj = value;
			valueIsString = false;
			if (obj == null) {
				valueText = null;
			} else if (obj is bool b) {
				valueText = b ? "true" : "false";
			} else if (!(obj is Enum) && IsNumber(obj) && IsFinite(obj)) {
				valueText = ((IFormattable)obj).ToString(null, CultureInfo.InvariantCulture);
			} else {
				valueText = Convert.ToString(obj, CultureInfo.InvariantCulture);
				valueIsString = true;
			}
			return this;
		}

		static bool IsNumber(object obj) {
			TypeCode code = Type.GetTypeCode(obj.GetType());
			return code >= TypeCode.SByte && code <= TypeCode.Decimal;
		}

		static bool IsFinite(object obj) {
			if (obj is float f) {
				return float.IsFinite(f);
			}
			return !(obj is double d) || double.IsFinite(d);
		}

		/// <summary>Sets child key of this object to a value node; returns this node for chaining.</summary>
		public JSONNode SetAs<T>(string key, T value) {
			children[key] = new JSONNode(NodeType.Value).SetAs(value);
			return this;
		}

		/// <summary>Reads this value node as T (strings, bools and numbers convert from the stored text).</summary>
		public T GetAs<T>() {
			return valueText.ChangeType<T>();
		}

		/// <summary>Reads child key of this object as T; throws if the child is missing.</summary>
		public T GetAs<T>(string key) {
			return children[key].GetAs<T>();
		}

		public bool TryGetAs<T>(string key, out T value) {
			if (children != null && children.TryGetValue(key, out JSONNode child)) {
				value = child.GetAs<T>();
				return true;
			}
			value = default(T);
			return false;
		}

		public bool GetChild(string key, out JSONNode child) {
			if (children == null) {
				child = null;
				return false;
			}
			return children.TryGetValue(key, out child);
		}

		/// <summary>Sets child key of this object; returns this node for chaining.</summary>
		public JSONNode SetChild(string key, JSONNode child) {
			children[key] = child;
			return this;
		}

		public bool HasChild(string key) {
			return children != null && children.ContainsKey(key);
		}

		/// <summary>Appends to this array.</summary>
		public void Add(JSONNode item) {
			items.Add(item);
		}

		public IEnumerable<JSONNode> LoopArray() {
			return items;
		}

		public IEnumerable<KeyValuePair<string, JSONNode>> LoopObject() {
			return children;
		}

		/// <summary>A value node from parsed text: a string, or the bare text of a number, bool or null.</summary>
		internal static JSONNode FromParsed(string text, bool isString) {
			JSONNode node = new JSONNode(NodeType.Value);
			node.valueText = text;
			node.valueIsString = isString;
			return node;
		}

		/// <summary>Appends this node as JSON, nested children indented by one tab per level.</summary>
		internal void Write(StringBuilder sb, int depth) {
			switch (type) {
				case NodeType.Object:
					if (children.Count == 0) {
						sb.Append("{}");
						return;
					}
					sb.Append('{');
					bool firstChild = true;
					foreach (KeyValuePair<string, JSONNode> pair in children) {
						sb.Append(firstChild ? "\n" : ",\n");
						firstChild = false;
						sb.Append('\t', depth + 1);
						WriteString(sb, pair.Key);
						sb.Append(": ");
						pair.Value.Write(sb, depth + 1);
					}
					sb.Append('\n').Append('\t', depth).Append('}');
					return;
				case NodeType.Array:
					if (items.Count == 0) {
						sb.Append("[]");
						return;
					}
					sb.Append('[');
					for (int i = 0; i < items.Count; i++) {
						sb.Append(i == 0 ? "\n" : ",\n");
						sb.Append('\t', depth + 1);
						items[i].Write(sb, depth + 1);
					}
					sb.Append('\n').Append('\t', depth).Append(']');
					return;
				default:
					if (valueText == null) {
						sb.Append("null");
					} else if (valueIsString) {
						WriteString(sb, valueText);
					} else {
						sb.Append(valueText);
					}
					return;
			}
		}

		static void WriteString(StringBuilder sb, string s) {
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
						if (c < ' ') {
							sb.Append("\\u").Append(((int)c).ToString("x4"));
						} else {
							sb.Append(c);
						}
						break;
				}
			}
			sb.Append('"');
		}

		/// <summary>Reads the children x, y and z as a Vector3.</summary>
		public Vector3 ToVector3() {
			return new Vector3(GetAs<float>("x"), GetAs<float>("y"), GetAs<float>("z"));
		}
	}
}
