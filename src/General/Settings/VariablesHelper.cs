using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Welremex;
using Welremex.JSON;

namespace General.Settings
{
	/// <summary>
	/// Settings read from a JSON file: the whole file, or the object under the key subfile in it.
	/// Public fields of a class marked [AutoVariable] are filled from the child of the same name.
	/// </summary>
	public class VariablesHelper
	{
		protected string file;
		/// <summary> The key of this object's section in file; null when the whole file is the settings. </summary>
		protected string subfile;
		/// <summary> The loaded settings object; null when the file or section is missing. </summary>
		protected JSONNode rootSettingsNode;

		public VariablesHelper() {
		}

		/// <summary> Loads section of file now (see ReloadSettings) and registers for reloads. </summary>
		public VariablesHelper(string file, string section) {
			this.file = file;
			this.subfile = section;
			ReloadSettings();
			VariablesTracker.Add(this);
		}

		/// <summary>
		/// Reads the file again and fills the fields; if a value was missing the settings are written
		/// back with what the fields now hold. Then runs ReloadSettingsExtension.
		/// </summary>
		public virtual void ReloadSettings() {
			LoadFile(file, subfile, true);
			if (LoadAutoVariables(this, false)) {
				AutoSerialize();
			}
			ReloadSettingsExtension();
		}

		/// <summary> What a subclass does after each load, besides filling the fields. </summary>
		public virtual void ReloadSettingsExtension() {
		}

		/// <summary> Sets rootSettingsNode to the file's root, or to its child subfile; null if that is missing. </summary>
		protected void LoadFile(string file, string subfile, bool errorIfMissing) {
			rootSettingsNode = null;
			JSONNode root;
			if (!JSON.Deserialize(file, out root, errorIfMissing)) {
				return;
			}
			if (subfile == null) {
				rootSettingsNode = root;
			} else if (!root.GetChild(subfile, out rootSettingsNode) && errorIfMissing) {
				Log.WriteError("Section [{0}] missing in {1}", subfile, file);
			}
		}

		/// <summary>
		/// Fills each auto field of target from rootSettingsNode; a field the node lacks takes its
		/// [AutoVariable] default, or keeps its value if it has none. True if any value was missing.
		/// </summary>
		protected bool LoadAutoVariables(object target, bool logMissing) {
			bool anyMissing = false;
			foreach (FieldInfo field in GetAutoFields(target.GetType())) {
				JSONNode child;
				if (rootSettingsNode != null && rootSettingsNode.GetChild(field.Name, out child)) {
					field.SetValue(target, FromText(child.GetAs<string>(), field.FieldType));
					continue;
				}
				anyMissing = true;
				AutoVariableAttribute attribute = field.GetCustomAttribute<AutoVariableAttribute>();
				if (attribute != null && attribute.DefaultValue != null) {
					field.SetValue(target, FromText(attribute.DefaultValue, field.FieldType));
				}
			}
			return anyMissing;
		}

		/// <summary> The settings as a JSON object: the loaded children, with every auto field set to its current value. </summary>
		public JSONNode ToJSON() {
			JSONNode node = new JSONNode(NodeType.Object);
			if (rootSettingsNode != null) {
				foreach (KeyValuePair<string, JSONNode> pair in rootSettingsNode.LoopObject()) {
					node[pair.Key] = pair.Value;
				}
			}
			foreach (FieldInfo field in GetAutoFields(GetType())) {
				node.SetAs<object>(field.Name, field.GetValue(this));
			}
			return node;
		}

		/// <summary> Writes ToJSON to file, as the whole file or as its section subfile (other sections kept). </summary>
		public virtual void AutoSerialize() {
			JSONNode node = ToJSON();
			if (subfile != null) {
				JSONNode root;
				if (!JSON.Deserialize(file, out root, false)) {
					root = new JSONNode(NodeType.Object);
				}
				root[subfile] = node;
				node = root;
			}
			JSON.Serialize(file, node);
		}

		/// <summary> Reads child key of the loaded settings as T. </summary>
		public T GetAs<T>(string key) {
			return rootSettingsNode.GetAs<T>(key);
		}

		static IEnumerable<FieldInfo> GetAutoFields(Type type) {
			bool classIsAuto = type.GetCustomAttribute<AutoVariableAttribute>() != null;
			foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance)) {
				if (field.GetCustomAttribute<NonAutoVariableAttribute>() != null) {
					continue;
				}
				if (classIsAuto || field.GetCustomAttribute<AutoVariableAttribute>() != null) {
					yield return field;
				}
			}
		}

		static object FromText(string text, Type type) {
			return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
		}
	}
}
