using System;

namespace General.Settings
{
	/// <summary> A public field of an auto-variable class that is not read from nor written to the settings. </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class NonAutoVariableAttribute : Attribute
	{
	}
}
