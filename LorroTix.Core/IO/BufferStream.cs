using System.IO;

namespace LorroTix.Core.IO
{
	/// <summary>
	/// A read-only stream over received bytes.
	/// </summary>
	public sealed class BufferStream : MemoryStream
	{
		/// <summary>
		/// An empty stream, for a packet that carries no data.
		/// </summary>
		public static new readonly BufferStream Null = new BufferStream(new byte[0]);

		public BufferStream(byte[] buffer)
			: base(buffer, false)
		{
		}

		public byte[] ToByteArray()
		{
			return ToArray();
		}

		/// <summary>
		/// The stream only wraps a byte array, so readers that dispose it leave it readable; the
		/// shared <see cref="Null"/> instance depends on that.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
		}
	}
}
