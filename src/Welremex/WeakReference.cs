namespace Welremex
{
	/// <summary> Holds a target without keeping it alive. </summary>
	public class WeakReference<T> where T : class
	{
		private readonly System.WeakReference<T> reference;

		public WeakReference(T target) {
			reference = new System.WeakReference<T>(target);
		}

		/// <summary> False once the target has been collected. </summary>
		public bool TryGetValue(out T value) {
			return reference.TryGetTarget(out value);
		}
	}
}
