using System;

namespace LorroTix.Core
{
	/// <summary>
	/// A typed weak reference: <see cref="Target"/> is null once the object is collected.
	/// </summary>
	public class WeakReference<T> where T : class
	{
		private readonly WeakReference m_reference;

		public WeakReference(T target)
		{
			m_reference = new WeakReference(target);
		}

		public T Target
		{
			get { return m_reference.Target as T; }
		}
	}
}
