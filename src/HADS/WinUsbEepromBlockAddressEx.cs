/*
 * Treats the EEPROM as one-byte blocks, so block numbers equal byte addresses. With SM_BlockSize
 * 1, CalculateBlockParameters always returns an empty head and tail, so the inherited read and
 * write move every range through a single range command. MaxAddress becomes the reported count
 * minus 1. Range reads also cope with a device that answers first with a mode notice.
 */
using System;
using System.Text;


namespace HADS
{
    public class WinUsbEepromBlockAddressEx : WinUsbEepromBlockAddress
    {
        #region Construction
        public WinUsbEepromBlockAddressEx(WinUsbDevice devIn, System.Threading.EventWaitHandle abortHandle)
            :base(devIn, abortHandle)
        {
        }
        #endregion

        #region Overridden Properties/Functions
        protected override int SM_BlockSize { get { return 1; } }


        protected override void ReadBlocks(int firstBlock, int numBlocks, byte[] buffer, int bufferOffset = 0)
        {
            var request = new StringBuilder();

            // Produces the same text as the base class; bytes 0x10 through 0x1F give "SYST:RANGERD
            // 10,1F?".
            request.AppendFormat("{0}{1:X}{2}{3:X}?", "SYST:RANGERD ", firstBlock, ",", firstBlock + numBlocks - 1);

            m_UsbDevice.Send(request.ToString(), request.Length, m_WritePipe, m_AbortHandle);

            // Receive data
            int bytesTransferred;
            if (bufferOffset == 0)
            {
                m_UsbDevice.Receive(buffer, numBlocks * SM_BlockSize, out bytesTransferred, m_ReadPipe, m_AbortHandle);
            }
            else
            {
                m_UsbDevice.Receive(new System.ArraySegment<byte>(buffer, bufferOffset, numBlocks * SM_BlockSize), 
                                         numBlocks * SM_BlockSize, out bytesTransferred, m_ReadPipe, m_AbortHandle);
            }

            // If the first received bytes, at most 19, read "64 bytes read mode!" in any letter
            // case, that notice went into the caller's buffer, and a second receive overwrites it
            // with the data; otherwise the base-class status drain runs. Math.Min keeps GetString
            // within the bytes actually received.
            if (Encoding.ASCII.GetString(buffer, bufferOffset, Math.Min(19, bytesTransferred)).ToLower() == "64 bytes read mode!")
            {
                if (bufferOffset == 0)
                {
                    m_UsbDevice.Receive(buffer, numBlocks * SM_BlockSize, out bytesTransferred, m_ReadPipe, m_AbortHandle);
                }
                else
                {
                    m_UsbDevice.Receive(new System.ArraySegment<byte>(buffer, bufferOffset, numBlocks*SM_BlockSize),
                                        numBlocks*SM_BlockSize, out bytesTransferred, m_ReadPipe, m_AbortHandle);
                }
            }
            else
            {
                // Receive status back
                byte[] outBuffer = new byte[1];
                do
                {
                    m_UsbDevice.Receive(outBuffer, 1, out bytesTransferred, m_ReadPipe, m_AbortHandle);
                }
                while (bytesTransferred != 0);
            }
        }

        #endregion
    }
}
