using System.IO;

namespace LorroTix.Core.IO
{
	/// <summary>
	/// Collects bytes that arrive in pieces and builds a <see cref="BufferStream"/> of a copy of
	/// them.
	/// </summary>
	public sealed class BufferStreamBuilder
	{
		private readonly MemoryStream m_buffer = new MemoryStream();

		public int Length
		{
			get { return (int)m_buffer.Length; }
		}

		public void Add(byte[] buffer, int offset, int count)
		{
			m_buffer.Write(buffer, offset, count);
		}

		public void Reset()
		{
			m_buffer.SetLength(0);
		}

		public BufferStream Build()
		{
			return new BufferStream(m_buffer.ToArray());
		}
	}
}
