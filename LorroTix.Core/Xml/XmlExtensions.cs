/*
 * Copies XML node by node and decodes base64 element content. CopyTo writes only the node the
 * reader currently sits on and does not advance it, so a caller moves the reader and calls it once
 * per node; ReadAllElementContentAsBase64 gathers an element's decoded bytes into one array.
 */
#region Using
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
#endregion
namespace LorroTix.Core.Xml
{
	[DebuggerStepThrough]
	public static class XmlExtensions
	{
		public static void CopyTo(this XmlReader reader, XmlWriter writer)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");
			if (writer == null)
				throw new ArgumentNullException("writer");

			switch (reader.NodeType)
			{
				case XmlNodeType.Element:
				{
					writer.WriteStartElement(
						reader.Prefix, reader.LocalName, reader.NamespaceURI);
					writer.WriteAttributes(reader, true);
					// An empty element has no EndElement node to copy later, so it is closed here;
					// other elements are closed when their EndElement reaches the case below.
					if (reader.IsEmptyElement)
						writer.WriteEndElement();
					break;
				}
				case XmlNodeType.Text:
				{
					writer.WriteString(reader.Value);
					break;
				}
				case XmlNodeType.Whitespace:
				case XmlNodeType.SignificantWhitespace:
				{
					writer.WriteWhitespace(reader.Value);
					break;
				}
				case XmlNodeType.CDATA:
				{
					writer.WriteCData(reader.Value);
					break;
				}
				case XmlNodeType.EntityReference:
				{
					writer.WriteEntityRef(reader.Name);
					break;
				}
				case XmlNodeType.XmlDeclaration:
				case XmlNodeType.ProcessingInstruction:
				{
					writer.WriteProcessingInstruction(reader.Name, reader.Value);
					break;
				}
				case XmlNodeType.DocumentType:
				{
					writer.WriteDocType(
						reader.Name, reader.GetAttribute("PUBLIC"),
						reader.GetAttribute("SYSTEM"), reader.Value);
					break;
				}
				case XmlNodeType.Comment:
				{
					writer.WriteComment(reader.Value);
					break;
				}
				case XmlNodeType.EndElement:
				{
					// Always writes an explicit end tag, so an element copied with no content
					// becomes a start and end tag pair rather than a self-closing tag.
					writer.WriteFullEndElement();
					break;
				}
			}
		}

		public static byte[] ReadAllElementContentAsBase64(this XmlReader reader)
		{
			MemoryStream stream = null;
			byte[] buffer = new byte[256]; //Read 256 bytes each time

			int bytesRead;
			while ((bytesRead = reader.ReadElementContentAsBase64(buffer, 0, buffer.Length)) > 0)
			{
				if (stream == null)
					stream = new MemoryStream(bytesRead); //If first time, then initialize

				stream.Write(buffer, 0, bytesRead);

				if (reader.NodeType == XmlNodeType.EndElement)
				{
					//Consume current EndElement so that reader is not stucked
					reader.ReadEndElement();
					break;
				}
			}

			// For example, an empty element makes the first read return 0, leaving the stream
			// null.
			if (stream == null)
				return new byte[] {}; //Return empty array if there is no data

			return stream.ToArray();
		}
	}
}
