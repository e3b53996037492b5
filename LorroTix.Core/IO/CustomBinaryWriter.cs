/*
 * Writes packet values in the layout CustomBinaryReader reads: primitives as BinaryWriter writes
 * them, and strings as an Int32 byte count followed by the UTF-16 bytes. WriteValue picks the
 * write from the value's runtime type code. Unlike the reader it handles no structures, so any
 * other type throws NotSupportedException.
 */
using System;
using System.IO;
using System.Text;

namespace LorroTix.Core.IO
{
	/// <summary>
	/// Writes packet data in the layout <see cref="CustomBinaryReader"/> reads.
	/// </summary>
	public class CustomBinaryWriter : BinaryWriter
	{
		public CustomBinaryWriter(Stream output)
			: base(output, Encoding.Unicode)
		{
		}

		public void WriteWideBString(string value)
		{
			byte[] bytes = Encoding.Unicode.GetBytes(value);
			// The prefix counts bytes, not characters: "ab" writes 4 and then four bytes, which
			// ReadWideBString hands to ReadBytes.
			Write(bytes.Length);
			Write(bytes);
		}

		public void WriteValue(object value)
		{
			switch (Type.GetTypeCode(value.GetType()))
			{
				case TypeCode.Boolean: Write((bool)value); break;
				case TypeCode.Byte: Write((byte)value); break;
				case TypeCode.SByte: Write((sbyte)value); break;
				case TypeCode.Char: Write((char)value); break;
				case TypeCode.Int16: Write((short)value); break;
				case TypeCode.UInt16: Write((ushort)value); break;
				case TypeCode.Int32: Write((int)value); break;
				case TypeCode.UInt32: Write((uint)value); break;
				case TypeCode.Int64: Write((long)value); break;
				case TypeCode.UInt64: Write((ulong)value); break;
				case TypeCode.Single: Write((float)value); break;
				case TypeCode.Double: Write((double)value); break;
				case TypeCode.String: WriteWideBString((string)value); break;
				default: throw new NotSupportedException(value.GetType() + " cannot be written to a packet");
			}
		}
	}
}
