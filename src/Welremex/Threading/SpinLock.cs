namespace Welremex.Threading
{
	/// <summary>
	/// A lock held by spinning. Players declares one (its dataLock) but takes no lock with it yet,
	/// so nothing of it is written beyond the type.
	/// </summary>
	public struct SpinLock
	{
	}
}
