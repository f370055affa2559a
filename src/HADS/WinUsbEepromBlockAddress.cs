/*
 * Reads and writes an EEPROM over USB in fixed-size blocks, using text commands sent on the write
 * pipe and replies received on the read pipe. Init asks the device for its entry count and caches
 * the last valid byte address. CalculateBlockParameters splits a byte range into a partial head
 * block, whole body blocks and a partial tail block. Partial blocks are read, modified and written
 * back so their neighbouring bytes survive, while whole blocks go out in one range command, and
 * each write is wrapped in an unlock and relock exchange. The integer doRead and doWrite hooks are
 * stubs, so data moves only through the byte-array read and write methods.
 */
using System;
using System.Text;

namespace HADS
{
    public class WinUsbEepromBlockAddress : WinUsbAddress, IEepromAddress
    {
        /// <summary>
        /// Cached last valid byte address, set by Init; read and write clamp their start offset to
        /// it.
        /// </summary>
        protected int m_EeMaxAddress;
        #region Construction

        public WinUsbEepromBlockAddress(WinUsbDevice devIn, System.Threading.EventWaitHandle abortHandle)
            :base(devIn, abortHandle)
        {

        }
        #endregion
        #region Overridden Properties
        public override AccessType DefaultAccess { get { return AccessType.ReadWrite; } }

        #endregion

        #region IEepromAddress Interface


        /// <summary>
        /// Queries the device on every access instead of using the cache. A reply of 400 (hex) with
        /// 64-byte blocks gives 1024 * 64 - 1 = 65535; an empty or failed receive falls back to
        /// m_EeMaxAddress.
        /// </summary>
        public int MaxAddress
        {
            get 
            {
                String Query = "SYST:MAXENTRY?";
                m_UsbDevice.Send(Query, Query.Length, m_WritePipe, m_AbortHandle);
                String Response;
                int Received;
                bool Ret = m_UsbDevice.Receive(out Response, 64, out Received, m_ReadPipe, m_AbortHandle);

                long MaxAddress;
                // The convert to Int64 is very important because if we use Int32 the number will wrap to the negative range
                if((Received > 0) && (Ret == true))
                    MaxAddress = Convert.ToInt64(Response, 16)*SM_BlockSize-1;
                else
                    MaxAddress = m_EeMaxAddress;

                return (int) MaxAddress;
            }
        }

        public int SlotValue
        {
            get
            {
                return 0;
            }
        }
        #endregion
        /// <summary>
        /// Block size in bytes, used to split ranges, size transfers and compute MaxAddress;
        /// subclasses can override it.
        /// </summary>
        protected virtual int SM_BlockSize { get { return 64; } }
        public override void Init()
        {
            base.Init();

            // Zeroing first means that if the device gives no usable answer during Init, the
            // fallback, and so the cached limit, is 0.
            m_EeMaxAddress = 0;


            m_EeMaxAddress = MaxAddress;
        }

        public virtual void write(int byteCount, byte[] srcPtr, int startOffset)
        {
            // Only the start is clamped; byteCount is left as passed.
            if (startOffset > m_EeMaxAddress)
                startOffset = m_EeMaxAddress;
  
            var p = CalculateBlockParameters(startOffset, byteCount, SM_BlockSize);

            // Unlocking comes before the block writes and SetLock(true) relocks after them; each
            // call is a send plus a discarded reply.
            SetLock(false);

            // The head block is read first so that the bytes before blockOffset keep their stored
            // values when the whole block is rewritten.
            if (p.Head.len != 0)
            {
                byte[] blockBuf = new byte[SM_BlockSize];

                // read the entire block
                ReadBlock(p.Head.blockNumber, blockBuf);
                System.Buffer.BlockCopy(srcPtr, p.Head.bufferOffset, blockBuf, p.Head.blockOffset, p.Head.len);
                // Write the entire block back
                WriteBlock(p.Head.blockNumber, blockBuf);
            }

            if(p.Body.numBlocks != 0)
            {
                // Whole blocks need no read-back and go out as one range write, taken from srcPtr
                // starting at Body.bufferOffset.
                WriteBlocks(p.Body.firstBlock, p.Body.numBlocks, srcPtr, p.Body.bufferOffset);
            }

            // Same read-modify-write for the tail, so the bytes after Tail.len in the last block
            // are preserved.
            if(p.Tail.len != 0)
            {
                byte[] blockBuf = new byte[SM_BlockSize];

                // read the entire block
                ReadBlock(p.Tail.blockNumber, blockBuf);
                System.Buffer.BlockCopy(srcPtr, p.Tail.bufferOffset, blockBuf, p.Tail.blockOffset, p.Tail.len);
                WriteBlock(p.Tail.blockNumber, blockBuf);
            }
            SetLock(true);
        }

        /// <summary>
        /// Mirrors write but without locking: partial head and tail blocks are read whole into a
        /// scratch buffer and only the needed slice is copied out, while body blocks are received
        /// directly into trgtPtr.
        /// </summary>
        public virtual void read(int byteCount, byte[] trgtPtr, int startOffset)
        {
            if (startOffset > m_EeMaxAddress)
                startOffset = m_EeMaxAddress;
  
            var p = CalculateBlockParameters(startOffset, byteCount, SM_BlockSize);

            if (p.Head.len != 0)
            {
                byte[] blockBuf = new byte[SM_BlockSize];
                
                ReadBlock( p.Head.blockNumber , blockBuf);
                // Shift the read data by the head.blockOffset and skip the bufferOffset
                System.Buffer.BlockCopy(blockBuf, p.Head.blockOffset, trgtPtr, p.Head.bufferOffset, p.Head.len);
            }

            if (p.Body.numBlocks != 0)
            {
                ReadBlocks(p.Body.firstBlock, p.Body.numBlocks, trgtPtr, p.Body.bufferOffset);
            }

            if (p.Tail.len != 0)
            {
                byte[] blockBuf = new byte[SM_BlockSize];

                ReadBlock( p.Tail.blockNumber , blockBuf);
                System.Buffer.BlockCopy(blockBuf, p.Tail.blockOffset, trgtPtr, p.Tail.bufferOffset, p.Tail.len);
            }
        }

        /// <summary>
        /// Result of CalculateBlockParameters. For Head and Tail, blockNumber is the block index,
        /// blockOffset the first byte used inside that block, bufferOffset the matching position in
        /// the caller's array and len the byte count; len 0 means there is no partial block. Body
        /// gives the first whole block, how many whole blocks follow and where they start in the
        /// caller's array.
        /// </summary>
        protected class BlockParams
        {
            public class HeadOrTail
            {
                public int blockNumber;
                public int blockOffset;
                public int bufferOffset;
                public int len;
            };

            public HeadOrTail Head = new HeadOrTail();
            public HeadOrTail Tail = new HeadOrTail();

            public class BodyClass
            {
                public int firstBlock;
                public int numBlocks;
                public int bufferOffset;
            };

            public BodyClass Body = new BodyClass();
        };

        /// <summary>
        /// Example with 64-byte blocks, offset 70 and len 200: Head is 58 bytes in block 1 at
        /// blockOffset 6; Body is (200 - 72) / 64 = 2 blocks starting at block 2, at bufferOffset
        /// 58; Tail is 270 % 64 = 14 bytes in block 4, at bufferOffset 186. The parts add up: 58 +
        /// 128 + 14 = 200.
        /// </summary>
        protected static BlockParams CalculateBlockParameters(int offset, int len, int smBlockSize)
        {
            var ret = new BlockParams();

            // The outer modulo makes an aligned offset give a head length of 0 instead of a full
            // block.
            ret.Head.len = (smBlockSize - offset % smBlockSize) % smBlockSize;

            // A range that ends before the first block boundary is all head: offset 70 with len 10
            // gives Head.len 10 and no body or tail.
            if (ret.Head.len > len)
            {
                ret.Head.len = len;
                ret.Tail.len = 0;
                ret.Body.numBlocks = 0;
            }
            else
            {
                // The tail is the bytes past the last boundary at the end of the range; a range
                // ending exactly on a boundary gives 0.
                ret.Tail.len = (offset + len) % smBlockSize;
                ret.Body.numBlocks = (len - (ret.Head.len + ret.Tail.len)) / smBlockSize;
            }

            if (ret.Head.len != 0)
            {
                ret.Head.blockNumber = offset / smBlockSize;
                ret.Head.blockOffset = offset % smBlockSize;
                ret.Head.bufferOffset = 0;
            }

            if (ret.Tail.len != 0)
            {
                // The tail always starts on a block boundary, so its block is end / smBlockSize
                // and its offset inside the block is 0.
                ret.Tail.blockNumber = (offset + len) / smBlockSize;
                ret.Tail.blockOffset = 0;
                ret.Tail.bufferOffset = ret.Head.len + ret.Body.numBlocks * smBlockSize;
            }

            if (ret.Body.numBlocks != 0)
            {
                // Rounds offset up to the next block boundary; for an aligned offset the result is
                // offset / smBlockSize itself.
                ret.Body.firstBlock = (offset + (smBlockSize - 1)) / smBlockSize;
                ret.Body.bufferOffset = ret.Head.len;
            }


            return ret;
        }

        /// <summary>
        /// Sends the block number in hex, so block 26 becomes "SYST:RD 1A?", and receives one block
        /// into the start of buffer, which must hold at least SM_BlockSize bytes.
        /// </summary>
        protected void ReadBlock(int block, byte[] buffer)
        {
            var request = new StringBuilder();

            request.AppendFormat("SYST:RD {0:X}?", block);

            m_UsbDevice.Send(request.ToString(), request.Length, m_WritePipe, m_AbortHandle);
            int bytesTransferred; 
            m_UsbDevice.Receive(buffer, SM_BlockSize, out bytesTransferred, m_ReadPipe, m_AbortHandle);
        }

        /// <param name="bufferOffset">Optionally allows the read block operation to take io into an alternate buffer offset</param>
        protected virtual void ReadBlocks(int firstBlock, int numBlocks, byte[] buffer, int bufferOffset = 0)
        {
            var request = new StringBuilder();

            // The second number is the inclusive last block: firstBlock 2 with numBlocks 2 sends
            // "SYST:RANGERD 2,3?".
            request.AppendFormat("SYST:RANGERD {0:X},{1:X}?", firstBlock, firstBlock + numBlocks - 1);

            m_UsbDevice.Send(request.ToString(), request.Length, m_WritePipe, m_AbortHandle);

            // Receive data

            int bytesTransferred;
            // A nonzero bufferOffset wraps the target in an ArraySegment so the data lands at that
            // position in the caller's array.
            if (bufferOffset == 0)
            {
                m_UsbDevice.Receive(buffer, numBlocks * SM_BlockSize, out bytesTransferred, m_ReadPipe, m_AbortHandle);
            }
            else
            {
                m_UsbDevice.Receive(new System.ArraySegment<byte>(buffer, bufferOffset, numBlocks*SM_BlockSize), 
                                    numBlocks * SM_BlockSize, out bytesTransferred, m_ReadPipe, m_AbortHandle);
            }

            // Receive status back
            byte[] outBuffer = new byte[1];
            // After the data, one-byte receives repeat until one transfers nothing, so any
            // trailing status bytes are consumed before the next command.
            do
            {
                m_UsbDevice.Receive(outBuffer, 1, out bytesTransferred, m_ReadPipe, m_AbortHandle);
            }
            while (bytesTransferred != 0);
        }

        /// <summary>
        /// A two-phase exchange: the hex block number is sent with no question mark, one reply is
        /// received and discarded, and then exactly SM_BlockSize bytes from the start of buffer
        /// follow.
        /// </summary>
        protected void WriteBlock(int block, byte[] buffer)
        {
            var request = "SYST:FULLWR " + block.ToString("X");
            m_UsbDevice.Send(request, request.Length, m_WritePipe, m_AbortHandle);

            // We received an OK.
            String response;
            int bytesTransferred;
            m_UsbDevice.Receive(out response, 64, out bytesTransferred, m_ReadPipe, m_AbortHandle);

            // Now the data all one block
            m_UsbDevice.Send(buffer, SM_BlockSize, m_WritePipe, m_AbortHandle);
        }

        protected void WriteBlocks(int firstBlock, int numBlocks, byte[] buffer, int bufferOffset = 0)
        {
            var request = new StringBuilder();

            // The range end is inclusive, as in ReadBlocks, and this command also has no question
            // mark.
            request.AppendFormat("SYST:RANGEWR {0:X},{1:X}", firstBlock, firstBlock + numBlocks - 1);

            m_UsbDevice.Send(request.ToString(), request.Length, m_WritePipe, m_AbortHandle);

            // Ignore the mode response

            // We received an OK.
            String response;
            int bytesTransferred;
            m_UsbDevice.Receive(out response, 64, out bytesTransferred, m_ReadPipe, m_AbortHandle);

            // Now the data all one block of n blocks
            if (bufferOffset == 0)
            {
                m_UsbDevice.Send(buffer, numBlocks*SM_BlockSize, m_WritePipe, m_AbortHandle);
            }
            else
            {
                m_UsbDevice.Send(new System.ArraySegment<byte>(buffer, bufferOffset, numBlocks*SM_BlockSize), 
                                 numBlocks*SM_BlockSize, m_WritePipe, m_AbortHandle);
            }

            // Send a ZLP to terminate probably unnecessary
            m_UsbDevice.Send(buffer, 0, m_WritePipe, m_AbortHandle);
            // and then wait for the success indicating OK or fail message by the FW
            m_UsbDevice.Receive(out response, 64, out bytesTransferred, m_ReadPipe, m_AbortHandle);
        }

        /// <summary>
        /// locked true sends "SYST:ADMINSTAT 0" and false sends "SYST:ADMINSTAT 1"; the reply is
        /// read and discarded.
        /// </summary>
        protected void SetLock(bool locked)
        {
            var msg = new StringBuilder("SYST:ADMINSTAT ");
            if ( locked )
                msg.Append('0');
            else
                msg.Append('1');

            m_UsbDevice.Send(msg.ToString(), msg.Length, m_WritePipe, m_AbortHandle);

            // Ignore the mode response

            // We received an OK.
            String response;
            int bytesTransferred;
            m_UsbDevice.Receive(out response, 64, out bytesTransferred, m_ReadPipe, m_AbortHandle);

        }

        /// <summary>
        /// Integer access is not used for EEPROM data: reads give 0 and writes do nothing.
        /// </summary>
        protected override void doRead(out ulong rtrn)
        {
            rtrn = 0;
        }

        protected override void doWrite(ulong value)
        {
        }
    }
}
