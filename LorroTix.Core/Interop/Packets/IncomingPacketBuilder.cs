#region

using System;
using System.IO;
using System.Security.Cryptography;
using LorroTix.Core.Extensions;
using LorroTix.Core.IO;

#endregion

namespace LorroTix.Core.Interop.Packets
{
    /// <summary>
    ///     Builds arriving packets from buffers sent by the stream.
    /// </summary>
    public class IncomingPacketBuilder : IDisposable
    {
        public const int MinSignatureSize = 20;
        public const int MaxSignatureSize = 64;
        public const int MinDataSize = 0;
        public const int MaxDataSize = 4096;
        public const int OverheadSize = 0x10;
        public const int MinSize = MinDataSize + MinSignatureSize + OverheadSize;
        public const int MaxSize = MaxDataSize + MaxSignatureSize + OverheadSize;

        private readonly BufferStreamBuilder m_stateBufferBuilder;

        private BufferStream m_data;
        private int m_expectedDataLength;
        private int m_expectedPacketLength;
        private int m_expectedSignatureLength;
        private int m_opCode;
        private BufferStream m_signature;
        private HashAlgorithm m_signatureTransform;
        private IncomingPacketState m_state;

        public IncomingPacketBuilder()
        {
            m_signatureTransform = SHA1.Create();
            m_stateBufferBuilder = new BufferStreamBuilder();
        }

        public int OpCode
        {
            get { return m_opCode; }
        }

        /// <summary>
        ///     Returns the current state of the packet to be read.
        /// </summary>
        public IncomingPacketState State
        {
            get { return m_state; }
            private set
            {
                if (m_state == value)
                    return;
                m_state = value;

                // Reset the state buffer builder when we
                // fully read what was expected.
                m_stateBufferBuilder.Reset();
            }
        }

        public void Dispose()
        {
            if (m_signatureTransform != null)
            {
                m_signatureTransform.Dispose();
                m_signatureTransform = null;
            }
        }

        /// <summary>
        ///     Resets this packet to be read from the begging.
        /// </summary>
        public void Reset()
        {
            // Clean up
            m_stateBufferBuilder.Reset();

            // Reset default parameters
            m_state = IncomingPacketState.PacketLength;
            m_expectedPacketLength = 0;
            m_opCode = 0;
            m_expectedDataLength = 0;
            m_data = null;
            m_expectedSignatureLength = 0;
            m_signature = null;

            if (m_signatureTransform.CanReuseTransform)
            {
                m_signatureTransform.Dispose();
                m_signatureTransform = SHA1.Create();
            }
        }

        /// <summary>
        ///     Consumes data sent by the stream and extracts from it a packet.
        /// </summary>
        /// <param name="buffer">Data buffer to be processed.</param>
        /// <param name="offset">Offset at which the data starts at.</param>
        /// <param name="count">Amount of bytes to be processed at buffer.</param>
        /// <param name="processed">Amount of bytes that were processed.</param>
        /// <returns>True if a packet is completed from the processed data, else false.</returns>
        public bool AddBuffer(byte[] buffer, int offset, int count, out int processed)
        {
            processed = 0;
            while (count != 0 && m_state != IncomingPacketState.Completed)
                processed += ProcessPacketSection(buffer, ref offset, ref count);

            return m_state == IncomingPacketState.Completed;
        }

        /// <summary>
        ///     Builds the packet that was read.
        /// </summary>
        /// <returns>Packet that was read from the stream.</returns>
        /// <exception cref="InvalidOperationException">If the packet read is uncomplete.</exception>
        public IncomingPacket Build()
        {
            if (m_state != IncomingPacketState.Completed)
                throw new InvalidOperationException("You cannot build an uncomplited packet.");

            return new IncomingPacket(m_opCode, m_data ?? BufferStream.Null);
        }

        #region Packet building helpers

        private int ProcessPacketSection(byte[] buffer, ref int offset, ref int count)
        {
            var processed = 0;
            switch (m_state)
            {
                case IncomingPacketState.PacketLength:
                    if (TryReadInt32(buffer, false, ref offset, ref count, ref processed, out m_expectedPacketLength))
                    {
                        if (!ValidatePacketLength(m_expectedPacketLength))
                            throw new InvalidPacketException("Packet length is not valid: " + m_expectedPacketLength);
                        State = IncomingPacketState.Opcode;
                    }
                    break;

                case IncomingPacketState.Opcode:
                    if (TryReadInt32(buffer, true, ref offset, ref count, ref processed, out m_opCode))
                        State = IncomingPacketState.DataLength;
                    break;

                case IncomingPacketState.DataLength:
                    if (TryReadInt32(buffer, true, ref offset, ref count, ref processed, out m_expectedDataLength))
                    {
                        if (!ValidateDataLength(m_expectedDataLength))
                            throw new InvalidPacketException("Data length is not valid: " + m_expectedDataLength);
                        State = m_expectedDataLength == 0 ? IncomingPacketState.SignatureLength : IncomingPacketState.Data;
                    }
                    break;

                case IncomingPacketState.Data:
                    if (FillBuffer(m_expectedDataLength - m_stateBufferBuilder.Length, buffer, true, ref offset, ref count,
                        ref processed))
                    {
                        m_data = m_stateBufferBuilder.Build();
                        State = IncomingPacketState.SignatureLength;
                    }
                    break;

                case IncomingPacketState.SignatureLength:
                    // SignatureSize is an exception, as it is not signed, but the data it holds is.
                    if (m_stateBufferBuilder.Length == 0)
                        m_signatureTransform.TransformFinalBlock(buffer, 0, 0);
                    if (TryReadInt32(buffer, false, ref offset, ref count, ref processed, out m_expectedSignatureLength))
                    {
                        if (!ValidateSignatureLength(m_expectedSignatureLength))
                            throw new InvalidPacketException("Signature length is not valid: " + m_expectedSignatureLength);
                        State = IncomingPacketState.Signature;
                    }
                    break;

                case IncomingPacketState.Signature:
                    // Signature block is not signed
                    if (FillBuffer(m_expectedSignatureLength - m_stateBufferBuilder.Length, buffer, false, ref offset, ref count,
                        ref processed))
                    {
                        m_signature = m_stateBufferBuilder.Build();

                        if (!ValidateSignature())
                            throw new InvalidOperationException("Signature is not valid: " +
                                                                Convert.ToBase64String(m_signature.ToByteArray()));

                        // Stop processing, this packet is completed.
                        m_state = IncomingPacketState.Completed;
                    }
                    break;

                default:
                    throw new InvalidOperationException("m_state = " + m_state);
            }

            return processed;
        }

        private static bool ValidatePacketLength(int packetLength)
        {
            return packetLength >= MinSize && packetLength <= MaxSize;
        }

        private static bool ValidateDataLength(int dataLength)
        {
            return dataLength >= MinDataSize && dataLength <= MaxDataSize;
        }

        private static bool ValidateSignatureLength(int signatureLength)
        {
            return signatureLength >= MinSignatureSize && signatureLength <= MaxSignatureSize;
        }

        private bool ValidateSignature()
        {
            var hash = m_signatureTransform.Hash;
            var signature = m_signature.ToByteArray();
            return hash.AreEqual(signature);
        }

        /// <summary>
        ///     Tries to read an integer from a buffer.
        /// </summary>
        private bool TryReadInt32(byte[] buffer, bool isSigned, ref int offset, ref int count, ref int read, out int value)
        {
            value = 0;

            const int intSize = sizeof(int);
            var maxLength = intSize - m_stateBufferBuilder.Length;
            if (!FillBuffer(maxLength, buffer, isSigned, ref offset, ref count, ref read))
                return false;

            using (var stateReader = new BinaryReader(m_stateBufferBuilder.Build()))
                value = stateReader.ReadInt32();

            return true;
        }

        /// <summary>
        ///     Fills the internal state buffer builder.
        /// </summary>
        /// <param name="maxLength">Maximum amount of bytes allowed to read from the buffer.</param>
        /// <param name="buffer">Buffer to get the data from.</param>
        /// <param name="offset">Buffer's offset.</param>
        /// <param name="count">Amount of bytes to read from the buffer.</param>
        /// <param name="read">Amount of bytes read from the buffer.</param>
        /// <returns>True if the buffer already have the maximum amount of bytes, else false.</returns>
        private bool FillBuffer(int maxLength, byte[] buffer, bool isSigned, ref int offset, ref int count, ref int read)
        {
            var remaining = count;

            // If we do not want to read everything we can from the buffer.
            if (remaining > maxLength)
                remaining = maxLength;

            // If we do not have anything to be read.
            if (remaining == 0)
                return true;

            if (isSigned)
                m_signatureTransform.TransformBlock(buffer, offset, remaining, buffer, offset);

            m_stateBufferBuilder.Add(buffer, offset, remaining);
            read += remaining;
            offset += remaining;
            count -= remaining;

            return remaining == maxLength;
        }

        #endregion
    }
}
