namespace Welremex.JSON
{
	/// <summary>
	/// What a JSONNode holds: named children, a list of children, or a single value.
	/// </summary>
	public enum NodeType
	{
		Object,
		Array,
		Value
	}
}
