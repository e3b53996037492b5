/*
 * Base for readers and writers that hash named values and convert DSA signatures between two
 * encodings. Each HashData call writes a name and the value's text as UTF-8 into a SHA-1
 * CryptoStream whose output is thrown away, so the digest depends on the exact values and the
 * order of the calls. FlushAndGetHash then closes the hash and returns it. Two static helpers
 * translate between the 40-byte r-then-s form and a DER SEQUENCE of two INTEGERs. Dispose releases
 * the hashing stream, and releases the DSA object only when the subclass said it owns it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using LorroTix.Core.Extensions;

namespace LorroTix.Core.Xml
{
	[System.Diagnostics.DebuggerStepThrough]
	public abstract class XmlDataReaderWriterBase : IDisposable
	{
		/// <summary>
		/// When true, Dispose also disposes the DSA object passed in; otherwise the caller keeps
		/// ownership of it.
		/// </summary>
		private readonly bool m_disposeCsp;
		private readonly HashAlgorithm m_hashAlgorithm;
		private readonly TextWriter m_hashingDataStreamWriter;
		private DSA m_csp;
		private CryptoStream m_hashingDataStream;

		protected abstract string RootElementName { get; }

		protected DSA Csp
		{
			get { return m_csp; }
			set { m_csp = value; }
		}

		protected XmlDataReaderWriterBase(DSA csp, bool disposeCsp)
		{
			m_csp = csp;
			m_disposeCsp = disposeCsp;
			m_hashAlgorithm = SHA1.Create();
			// Stream.Null discards the bytes, so the stream exists only to feed data through the
			// hash.
			m_hashingDataStream = new CryptoStream(Stream.Null, m_hashAlgorithm, CryptoStreamMode.Write);

			// Don't use a UTF-8 byte-order mark (the 'false' makes it so)
			var utf8WithoutBom = new UTF8Encoding(false);

			m_hashingDataStreamWriter = new StreamWriter(m_hashingDataStream, utf8WithoutBom);
		}

		~XmlDataReaderWriterBase()
		{
			Dispose(false);
		}

		protected void HashData(string name, DateTime dateTime)
		{
			m_hashingDataStreamWriter.Write(name);
			// A DateTime is hashed as a Unix timestamp from the extension method, not through
			// ToString.
			m_hashingDataStreamWriter.Write(dateTime.ToUnixTimestamp());
		}

		protected void HashData<T>(string name, T data)
		{
			m_hashingDataStreamWriter.Write(name);
			m_hashingDataStreamWriter.Write(data.ToString());
		}

		protected void HashData(string name, byte[] data)
		{
			m_hashingDataStreamWriter.Write(name);
			m_hashingDataStreamWriter.Write(Convert.ToBase64String(data));
		}

		protected byte[] FlushAndGetHash()
		{
			m_hashingDataStreamWriter.Flush();
			// The check lets this be called more than once and return the same hash; Hash is only
			// filled in after the final block.
			if (!(m_hashingDataStream.HasFlushedFinalBlock))
			{
				m_hashingDataStream.FlushFinalBlock();
			}

			return m_hashAlgorithm.Hash;
		}

		protected static byte[] P1363ToAsn1Der(byte[] sigBytes)
		{
			// Input is r followed by s, 20 bytes each; a set high bit would make the DER INTEGER
			// negative, so a 0x00 byte is put in front.
			var rIsNegative = (sigBytes[0x00] & 0x80) != 0;
			var sIsNegative = (sigBytes[0x14] & 0x80) != 0;

			using (var asn1Blob = new MemoryStream())
			using (var writer = new BinaryWriter(asn1Blob))
			{
				writer.Write((byte)0x30);
				// 0x2C is 44, for two INTEGERs of tag, length and 20 bytes each; with r negative
				// and s not, this is 45 and r's length is 0x15.
				var asn1SigLen = 0x2C + (rIsNegative ? 1 : 0) + (sIsNegative ? 1 : 0);
				writer.Write((byte)asn1SigLen);

				writer.Write((byte)0x02);
				writer.Write((byte)(rIsNegative ? 0x15 : 0x14));
				if (rIsNegative)
				{
					writer.Write((byte)0x00);
				}
				writer.Write(sigBytes, 0, 20);

				writer.Write((byte)0x02);
				writer.Write((byte)(sIsNegative ? 0x15 : 0x14));
				if (sIsNegative)
				{
					writer.Write((byte)0x00);
				}
				writer.Write(sigBytes, 20, 20);

				return asn1Blob.ToArray();
			}
		}

		protected static byte[] Asn1DerToP1363(byte[] sigBytes)
		{
			var asn1 = new ASN1(sigBytes);
			if (asn1.Tag != 0x30 || asn1.Count != 2)
			{
				throw new ArgumentException("sigBytes is not a valid ASN.1 DER signature.");
			}
			if (asn1[0].Tag != 0x02 || asn1[1].Tag != 0x02)
			{
				throw new ArgumentException("sigBytes is not a valid ASN.1 DER signature.");
			}
			var r = asn1[0].Value;
			var s = asn1[1].Value;

			// Each integer is right-aligned in its 20 bytes: a sign byte in front is dropped, and
			// an integer that DER keeps shorter gets its leading zero bytes back.
			var ret = new byte[2 * 1 * 20];
			// A 21-byte r is copied from index 1 to offset 0, while a 19-byte r is copied whole to
			// offset 1.
			Array.Copy(r, Math.Max(0, r.Length - 20), ret, 0 * 1 * 20 + Math.Max(0, 20 - r.Length), Math.Min(20, r.Length));
			Array.Copy(s, Math.Max(0, s.Length - 20), ret, 1 * 1 * 20 + Math.Max(0, 20 - s.Length), Math.Min(20, s.Length));

			return ret;
		}

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// The finalizer passes false and touches no managed objects, since they may already be
			// finalized.
			if (disposing)
			{
				if (m_hashingDataStream != null)
				{
					m_hashingDataStream.Dispose();
					m_hashingDataStream = null;
				}

				if (m_disposeCsp && m_csp != null)
				{
					m_csp.Dispose();
					m_csp = null;
				}
			}
		}

		#endregion IDisposable Members
	}
}
