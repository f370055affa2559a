/*
 * Reads the EEPROM by byte address instead of by block. Requests of up to 64 bytes use one
 * single-address read; longer ones use either one range read or a series of single-address reads,
 * depending on SupportsBatching. Writes are not overridden and still go through the 64-byte block
 * logic inherited from WinUsbEepromBlockAddress.
 */
using System;
using System.Text;

namespace HADS
{
    public class WinUsbEepromByteAddress : WinUsbEepromBlockAddress
    {
        public WinUsbEepromByteAddress(WinUsbDevice devIn, System.Threading.EventWaitHandle abortHandle)
            :base(devIn, abortHandle)
        {

        }

        public bool SupportsBatching {get; set;}

        public override void read(int byteCount, byte[] buffer, int startOffset)
        {
            if (startOffset > m_EeMaxAddress)
                startOffset = m_EeMaxAddress;  
 
            if (byteCount <= MAX_PACKET_SIZE)
            {
                ReadBytes(buffer, byteCount, startOffset);
            }
            else
            {
                ReadBytesBatch(buffer, byteCount, startOffset);
            }
        }

        /// <summary>
        /// Receives up to MAX_PACKET_SIZE bytes into the segment and returns how many actually
        /// arrived.
        /// </summary>
        int ReadBytes(System.ArraySegment<byte> buffer, int startOffset)
        {
            var request = new StringBuilder("SYST:RD ");

            request.AppendFormat("{0:X}?", startOffset);

            m_UsbDevice.Send(request.ToString(), request.Length, m_WritePipe, m_AbortHandle);
            int bytesTransferred; 
            m_UsbDevice.Receive(buffer, MAX_PACKET_SIZE, out bytesTransferred, m_ReadPipe, m_AbortHandle);

            return bytesTransferred;
        }

        void ReadBytes(byte[] buffer, int byteCount, int startOffset)
        {
            // A caller buffer shorter than one packet gets a 64-byte scratch buffer instead, and
            // only min(received, buffer.Length) bytes are copied back, so a 10-byte buffer
            // receives at most 10.
            if (buffer.Length < MAX_PACKET_SIZE)
            {
                var tmpbuf = new byte[MAX_PACKET_SIZE];
                int bytesTransferred = ReadBytes(new System.ArraySegment<byte>(tmpbuf, 0, MAX_PACKET_SIZE), startOffset);
                Buffer.BlockCopy(tmpbuf, 0, buffer, 0, Math.Min(bytesTransferred, buffer.Length));
            }
            else
            {
                ReadBytes(new System.ArraySegment<byte>(buffer), startOffset);
            }
        }

        void ReadBytesBatch(byte[] buffer, int byteCount, int startOffset)
        {
            var request = new StringBuilder("SYST:RANGERD ");


            // With batching, one command covers the whole range; a start of 0x100 with 200 bytes
            // sends "SYST:RANGERD 100,1C7?", and the loop below only receives.
            if (SupportsBatching)
            {
                request.AppendFormat("{0:X},{1:X}?", startOffset, startOffset + byteCount - 1);
                m_UsbDevice.Send(request.ToString(), request.Length, m_WritePipe, m_AbortHandle);
            }

            int received = 0;
            var buf = new ArraySegment<byte>(buffer, 0, byteCount);

            int countRemaining = byteCount;

            while (countRemaining > 0)
            {
                // Moves past the bytes taken in the previous pass; because the segment begins at
                // index 0, buf.Offset is also the count read so far.
                buf = new ArraySegment<byte>(buffer, buf.Offset + received, buf.Count - received);
                
                if (!SupportsBatching)
                {
                    request.Clear();
                    // Without batching, each pass asks for the next address; with start 0x100 and
                    // 64-byte replies, the fourth pass sends "SYST:RD 1C0?".
                    request.AppendFormat("SYST:RD {0:X}?", buf.Offset + startOffset);
                    m_UsbDevice.Send(request.ToString(), request.Length, m_WritePipe, m_AbortHandle);
                }
                
                m_UsbDevice.Receive(buf, MAX_PACKET_SIZE, out received, m_ReadPipe, m_AbortHandle);

                // The loop ends once the received counts add up to at least byteCount.
                countRemaining -= received;
            }
        }
    }
}
