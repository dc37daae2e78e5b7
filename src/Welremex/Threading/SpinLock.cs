namespace Welremex.Threading
{
	/// <summary>
	/// A lock held by spinning. Players declares one (its dataLock) but never takes it, so it has
	/// no members.
	/// </summary>
	public struct SpinLock
	{
	}
}
