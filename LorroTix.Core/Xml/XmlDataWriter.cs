/*
 * Writes one signed object. Write opens the root element, lets the subclass's DoWrite emit the
 * fields through the typed Write methods, then signs FlushAndGetHash with the DSA key and appends
 * the signature element before closing the root. Each typed method passes its name and value to
 * HashData before writing the text, which XmlDataReader<T> parses back with the same formats and
 * hashes again.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

namespace LorroTix.Core.Xml
{
	/// <summary>
	/// Writes one object as signed XML: the root element, the object's elements, then a
	/// "signature" element holding the DSA signature of the hashed values as base64 ASN.1 DER.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	public abstract class XmlDataWriter<T> : XmlDataReaderWriterBase
	{
		internal const string SignatureElementName = "signature";
		internal const string DateFormat = "yyyy-MM-dd";
		internal const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss";

		private readonly XmlWriter m_writer;

		protected XmlDataWriter(XmlWriter xmlWriter, DSA csp, bool disposeCsp)
			: base(csp, disposeCsp)
		{
			m_writer = xmlWriter;
		}

		/// <summary>
		/// The reader skips the indentation whitespace with MoveToContent.
		/// </summary>
		protected XmlDataWriter(TextWriter textWriter, DSA csp, bool disposeCsp)
			: this(XmlWriter.Create(textWriter, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }), csp, disposeCsp)
		{
		}

		protected abstract void DoWrite(T xmlData);

		public void Write(T xmlData)
		{
			m_writer.WriteStartElement(RootElementName);
			DoWrite(xmlData);

			byte[] signature = Csp.CreateSignature(FlushAndGetHash());
			// CreateSignature gives the IEEE P1363 form; it is stored as base64 ASN.1 DER, which
			// the reader converts back before verifying.
			m_writer.WriteElementString(SignatureElementName, Convert.ToBase64String(P1363ToAsn1Der(signature)));

			m_writer.WriteEndElement();
			m_writer.Flush();
		}

		protected void WriteString(string name, string value)
		{
			// A null string is hashed and written as empty, so the reader reads back an empty
			// string and the hashes still match.
			value = value ?? string.Empty;
			HashData(name, value);
			m_writer.WriteElementString(name, value);
		}

		protected void WriteBinary(string name, byte[] value)
		{
			value = value ?? new byte[0];
			HashData(name, value);
			m_writer.WriteElementString(name, Convert.ToBase64String(value));
		}

		protected void WriteInt32(string name, int value)
		{
			HashData(name, value);
			m_writer.WriteElementString(name, value.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>Writes the date part only.</summary>
		protected void WriteDate(string name, DateTime value)
		{
			// Only the date is hashed, so a time of 08:00 is hashed as midnight of that day, the
			// same value the reader parses from the yyyy-MM-dd text.
			HashData(name, value.Date);
			m_writer.WriteElementString(name, value.ToString(DateFormat, CultureInfo.InvariantCulture));
		}

		/// <summary>Writes the date and time to the second.</summary>
		protected void WriteDateTime(string name, DateTime value)
		{
			HashData(name, value);
			m_writer.WriteElementString(name, value.ToString(DateTimeFormat, CultureInfo.InvariantCulture));
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				m_writer.Close();
			}
			base.Dispose(disposing);
		}
	}
}
