using System;

namespace General.Settings
{
	/// <summary>
	/// On a VariablesHelper class: each of its public fields is a setting named after the field. On a
	/// field: the text it takes when the settings node lacks it.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Field)]
	public class AutoVariableAttribute : Attribute
	{
		/// <summary> Null when the field has no default. </summary>
		public string DefaultValue { get; private set; }

		public AutoVariableAttribute() {
		}

		public AutoVariableAttribute(string defaultValue) {
			DefaultValue = defaultValue;
		}
	}
}
