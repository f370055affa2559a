/*
 * Defines two USB addresses built on WinUsbAddress. One switches a power state by sending fixed
 * two-byte commands; the other reads a temperature by sending a text query and parsing the reply
 * as a number. Each exchange is a Send on the write pipe followed by a Receive of up to 64 bytes
 * on the read pipe.
 */
using System;


namespace HADS
{
    public class UsbSnsStateAddress : WinUsbAddress
    {
        private readonly byte[] PowerOff = { 0x00, 0x00 };
        private readonly byte[] PowerOn  = { 0x00, 0x01 };

        public UsbSnsStateAddress(WinUsbDevice devIn, System.Threading.EventWaitHandle abortHandle)
            :base(devIn, abortHandle)
        {

        }

        /// <summary>
        /// DefaultAccess is WriteOnly, so Address.read answers from the shadow and reaches this
        /// method only if Access has been changed.
        /// </summary>
        protected override void doRead(out ulong rtrn)
        {
            rtrn = 0;
        }

        /// <summary>
        /// Any nonzero value sends PowerOn and zero sends PowerOff; the device's reply is then
        /// received and discarded.
        /// </summary>
        protected override void doWrite(ulong value)
        {
            if (value != 0)
            {
                m_UsbDevice.Send(PowerOn, PowerOn.Length, m_WritePipe);
            }
            else
            {
                m_UsbDevice.Send(PowerOff, PowerOff.Length, m_WritePipe);
            }

            String response;
            int received;
            m_UsbDevice.Receive(out response, 64, out received, m_ReadPipe);
        }

        public override AccessType DefaultAccess { get { return AccessType.WriteOnly; } }
    }

    public class UsbSnsTempAddress : WinUsbAddress
    {
        public UsbSnsTempAddress(WinUsbDevice devIn, System.Threading.EventWaitHandle abortHandle)
            :base(devIn, abortHandle)
        {

        }

        public override AccessType DefaultAccess { get { return AccessType.ReadOnly; } }
        protected override void doRead(out ulong rtrn)
        {
            String txBuf = "SYST:PCATEMP?";
            m_UsbDevice.Send(txBuf, txBuf.Length, m_WritePipe);

            String rxBuf;
            int rxCt;
            m_UsbDevice.Receive(out rxBuf, 64, out rxCt, m_ReadPipe);

            Double result;
            // Invariant culture means a decimal point is expected, and the cast drops the
            // fraction, so a reply of "23.7" reads as 23. A non-numeric reply throws
            // FormatException.
            result = Double.Parse(rxBuf.ToString(), System.Globalization.CultureInfo.InvariantCulture);
            rtrn = (ulong)result;
        }

        protected override void doWrite(ulong value)
        {
        }
    }
}
