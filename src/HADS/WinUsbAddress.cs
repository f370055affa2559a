/*
 * Adapts the Address read and write hooks to a USB device by collapsing all four integer widths
 * into one 64-bit doRead and doWrite pair that subclasses implement. It keeps the device, an abort
 * handle, and the write and read pipe numbers that subclasses pass on every transfer. Init fills
 * in a missing read pipe from the write pipe, so the pipes must be set before Init runs.
 */
namespace HADS
{
    public abstract class WinUsbAddress : Address
    {
        public const int MAX_PACKET_SIZE = 64;
        protected byte m_ReadPipe;
        protected bool m_ReadPipeSet;
        protected byte m_WritePipe;
        protected bool m_WritePipeSet;

        protected System.Threading.EventWaitHandle m_AbortHandle;

        protected WinUsbDevice m_UsbDevice;
        #region doRead / doWrite
        protected abstract void doRead(out ulong rtrn);
        protected abstract void doWrite(ulong value);
        #endregion
        #region Construction
        public WinUsbAddress(WinUsbDevice devIn, System.Threading.EventWaitHandle abortHandle)
        {
            m_UsbDevice = devIn;
            m_AbortHandle = abortHandle;
            Size = 8;
        }
        #endregion

        #region Address Interface
        public override uint Size { get; set; }

        public byte ReadPipe
        {
        get { return m_ReadPipe; }
        // Keeps the low four bits and sets bit 7, the USB IN-endpoint direction bit, so 0x02
        // becomes 0x82.
        set { m_ReadPipeSet = true; m_ReadPipe = (byte)((value & 0xF) | 0x80);}
        }
        public byte WritePipe
        {
            get { return m_WritePipe; }
            // Keeps only the low four bits, so 0x13 becomes 0x03.
            set { m_WritePipeSet = true; m_WritePipe = (byte)((value & 0xF)); }
        }

        public override void Init()
        {
            base.Init();

            // Without an explicit ReadPipe, the read pipe mirrors the write pipe with bit 7 set;
            // write pipe 0x02 gives read pipe 0x82.
            if (!m_ReadPipeSet)
            {
                m_ReadPipe = (byte)(m_WritePipe | 0x80);
            }
        }
        /// <summary>
        /// Narrow reads keep only the low bits of the 64-bit doRead result, so 0x1234 read as a
        /// byte gives 0x34.
        /// </summary>
        protected override void vread(out byte rtrn)
        {
            ulong l;
            doRead(out l); 
            rtrn  = (byte)l;
        }
        protected override void vread(out ushort rtrn) 
        { 
            ulong l; 
            doRead(out l); 
            rtrn  = (ushort) l; 
        }
        protected override void vread(out uint rtrn)
        {
            ulong l;
            doRead(out l);
            rtrn = (uint)l;
        }
        protected override void vread(out ulong rtrn) { doRead(out rtrn); }
        protected override void vwrite(byte value) { doWrite(value); }
        protected override void vwrite(ushort value) { doWrite(value); }
        protected override void vwrite(uint value) { doWrite(value); }
        protected override void vwrite(ulong value) { doWrite(value); }

        #endregion
    }
}
