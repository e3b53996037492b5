using System;
using System.Collections.Generic;

namespace LorroTix.Core.Xml
{
	/// <summary>
	/// One DER element: its tag, its content bytes and, for a constructed element such as a
	/// SEQUENCE, the elements it contains.
	/// </summary>
	public sealed class ASN1
	{
		private readonly List<ASN1> m_elements = new List<ASN1>();

		public ASN1(byte[] data)
			: this(data, 0)
		{
		}

		private ASN1(byte[] data, int offset)
		{
			Tag = data[offset];
			int length = data[offset + 1];
			int position = offset + 2;
			// Long form: the low bits count the length bytes that follow.
			if ((length & 0x80) != 0)
			{
				int lengthBytes = length & 0x7F;
				length = 0;
				for (int i = 0; i < lengthBytes; i++)
				{
					length = (length << 8) | data[position++];
				}
			}

			if (length < 0 || position + length > data.Length)
			{
				throw new ArgumentException("The DER element is longer than its data.");
			}

			Value = new byte[length];
			Array.Copy(data, position, Value, 0, length);
			TotalLength = position + length - offset;

			if ((Tag & 0x20) != 0)
			{
				for (int child = 0; child < length; )
				{
					var element = new ASN1(Value, child);
					m_elements.Add(element);
					child += element.TotalLength;
				}
			}
		}

		public byte Tag { get; private set; }

		public byte[] Value { get; private set; }

		private int TotalLength { get; set; }

		public int Count
		{
			get { return m_elements.Count; }
		}

		public ASN1 this[int index]
		{
			get { return m_elements[index]; }
		}
	}
}
