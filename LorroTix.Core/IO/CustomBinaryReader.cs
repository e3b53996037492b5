using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace LorroTix.Core.IO
{
	/// <summary>
	/// Reads packet data: primitives as <see cref="BinaryReader"/> does, strings as wide
	/// B-strings (an Int32 byte count followed by UTF-16 characters) and structures field by field.
	/// </summary>
	public class CustomBinaryReader : BinaryReader
	{
		public CustomBinaryReader(Stream input)
			: base(input, Encoding.Unicode)
		{
		}

		public string ReadWideBString()
		{
			int byteCount = ReadInt32();
			return Encoding.Unicode.GetString(ReadBytes(byteCount));
		}

		public object Read(Type type)
		{
			switch (Type.GetTypeCode(type))
			{
				case TypeCode.Boolean: return ReadBoolean();
				case TypeCode.Byte: return ReadByte();
				case TypeCode.SByte: return ReadSByte();
				case TypeCode.Char: return ReadChar();
				case TypeCode.Int16: return ReadInt16();
				case TypeCode.UInt16: return ReadUInt16();
				case TypeCode.Int32: return ReadInt32();
				case TypeCode.UInt32: return ReadUInt32();
				case TypeCode.Int64: return ReadInt64();
				case TypeCode.UInt64: return ReadUInt64();
				case TypeCode.Single: return ReadSingle();
				case TypeCode.Double: return ReadDouble();
				case TypeCode.String: return ReadWideBString();
			}

			if (!type.IsValueType || type.IsPrimitive)
			{
				throw new NotSupportedException(type + " cannot be read from a packet");
			}

			// A structure: its fields in declaration order.
			object result = Activator.CreateInstance(type);
			foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
			{
				field.SetValue(result, Read(field.FieldType));
			}
			return result;
		}
	}
}
