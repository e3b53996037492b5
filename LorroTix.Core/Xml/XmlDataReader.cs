/*
 * Reads one signed object. Read checks the root element, lets the subclass's DoRead pull the
 * fields through the typed Read methods, and then verifies the signature element that follows
 * against FlushAndGetHash. Each typed method parses an element and passes its name and value to
 * HashData. DoRead must therefore read the same elements, in the same order and with the same
 * values, as the writer's DoWrite hashed them, or verification fails.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

namespace LorroTix.Core.Xml
{
	/// <summary>
	/// Reads one object written by <see cref="XmlDataWriter{T}"/> and verifies its signature.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	public abstract class XmlDataReader<T> : XmlDataReaderWriterBase
	{
		private readonly XmlReader m_reader;

		protected XmlDataReader(XmlReader xmlReader, DSA csp, bool disposeCsp)
			: base(csp, disposeCsp)
		{
			m_reader = xmlReader;
		}

		/// <summary>
		/// DTDs are refused and no resolver is set, so the document cannot pull in external
		/// entities.
		/// </summary>
		protected XmlDataReader(TextReader textReader, DSA csp, bool disposeCsp)
			: this(XmlReader.Create(textReader, new XmlReaderSettings { XmlResolver = null, DtdProcessing = DtdProcessing.Prohibit }), csp, disposeCsp)
		{
		}

		protected XmlDataReader(string xmlContent, DSA csp, bool disposeCsp)
			: this(new StringReader(xmlContent), csp, disposeCsp)
		{
		}

		protected abstract T DoRead();

		/// <summary>
		/// Reads the object; throws <see cref="InvalidSignatureException"/> when the signature does
		/// not verify against the values read.
		/// </summary>
		public T Read()
		{
			m_reader.MoveToContent();
			// Throws XmlException when the root element is not named RootElementName.
			m_reader.ReadStartElement(RootElementName);

			T result = DoRead();

			byte[] hash = FlushAndGetHash();
			// The signature element is read without HashData, so it is not part of the hash it is
			// checked against. Its DER value is converted back to the r-and-s form that
			// VerifySignature takes.
			byte[] signature = Asn1DerToP1363(Convert.FromBase64String(ReadElement(XmlDataWriter<T>.SignatureElementName)));
			if (!Csp.VerifySignature(hash, signature))
			{
				throw new InvalidSignatureException("The signature of " + RootElementName + " is not valid.");
			}

			m_reader.MoveToContent();
			m_reader.ReadEndElement();
			return result;
		}

		private string ReadElement(string name)
		{
			// MoveToContent skips whitespace between elements, such as the indentation the writer
			// adds; ReadElementContentAsString then needs the exact name with an empty namespace.
			m_reader.MoveToContent();
			return m_reader.ReadElementContentAsString(name, string.Empty);
		}

		protected string ReadString(string name)
		{
			string value = ReadElement(name);
			HashData(name, value);
			return value;
		}

		protected byte[] ReadBinary(string name)
		{
			byte[] value = Convert.FromBase64String(ReadElement(name));
			HashData(name, value);
			return value;
		}

		protected int ReadInt32(string name)
		{
			int value = int.Parse(ReadElement(name), CultureInfo.InvariantCulture);
			HashData(name, value);
			return value;
		}

		protected DateTime ReadDate(string name)
		{
			DateTime value = DateTime.ParseExact(ReadElement(name), XmlDataWriter<T>.DateFormat, CultureInfo.InvariantCulture);
			HashData(name, value);
			return value;
		}

		protected DateTime ReadDateTime(string name)
		{
			DateTime value = DateTime.ParseExact(ReadElement(name), XmlDataWriter<T>.DateTimeFormat, CultureInfo.InvariantCulture);
			HashData(name, value);
			return value;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				m_reader.Close();
			}
			base.Dispose(disposing);
		}
	}
}
