/*
 * Forms the base for a register-like hardware location that is read and written in 8-, 16-, 32- or
 * 64-bit widths, and optionally as float or double. The public write, read, echoWrite and echoInfo
 * methods first apply the Access rule and then hand off to protected hooks (vread, vwrite, vecho,
 * vinfo) that subclasses implement for the actual transport. Each accepted write also stores the
 * value in a Shadow object. Reads of write-only locations, and masked reads of WriteRead ones, are
 * answered from that shadow instead of the device. InitialValue has to be assigned before Init for
 * Init to seed the shadow with it.
 */
using System;
using System.Collections.Generic;

#region HADS Adapter

namespace HADS
{
    public abstract class Address : IAddress
    {
        protected string m_AddressTypeString = null;
        /// <summary>
        /// Set to true only by the InitialValue setter, so Init seeds the shadow only after an
        /// explicit assignment, and an assigned value of 0 is still applied.
        /// </summary>
        protected bool m_InitialValueSet = false;
        /// <summary>
        /// Exposed read-only through UseFloatingPointValues; this class only ever leaves it false,
        /// so only a subclass can turn it on.
        /// </summary>
        protected bool m_UsesFloatingPointNumbers = false;
        private uint m_Size;
        private AccessType m_Access;
        /// <summary>
        /// Holds the last value written or echoed, in whichever width was used; reads fall back to
        /// it when the device is not to be read.
        /// </summary>
        private Shadow m_Shadow = new Shadow();
        private ulong m_InitialValue;

        public abstract AccessType DefaultAccess {get;}

        protected abstract void vread(out byte rtrn);
        protected abstract void vread(out ushort rtrn);
        protected abstract void vread(out uint rtrn);
        protected abstract void vread(out ulong rtrn);
        protected abstract void vwrite(byte value);
        protected abstract void vwrite(ushort value);
        protected abstract void vwrite(uint value);
        protected abstract void vwrite(ulong value);

        /// <summary>
        /// DefaultAccess is abstract, so the derived override runs here, before the derived
        /// constructor body, and must not depend on fields that body assigns.
        /// </summary>
        public Address()
        {
            m_Access = DefaultAccess;
            m_InitialValueSet = false;
        }

        /// <summary>
        /// Plain stored value in this class; WinUsbAddress overrides it with a property of its own.
        /// </summary>
        public virtual uint Size { get { return m_Size;  } set { m_Size = value; } }

        public virtual AccessType Access { get { return m_Access; } set { m_Access = value; } }

        public virtual ulong InitialValue
        {
            get { return m_InitialValue; }
            set { m_InitialValue = value; m_InitialValueSet = true; }
        }

        public bool UseFloatingPointValues { get { return m_UsesFloatingPointNumbers; } }

        protected Shadow Shadow { get { return m_Shadow; }}

        /// <summary>
        /// Copies InitialValue into the shadow as a full 64-bit value; if InitialValue was never
        /// assigned, the shadow keeps whatever it already held.
        /// </summary>
        public virtual void Init()
        {
            if (m_InitialValueSet)
            { 
                m_Shadow.u64 = m_InitialValue;
            }
        }

        public virtual void SetAddressTypeString(string type)
        {
            m_AddressTypeString = type;
        }

        /// <summary>
        /// Returns the function code unchanged and leaves data untouched; it is virtual so a
        /// subclass can give control codes a meaning.
        /// </summary>
        public virtual int Ctrl(int function, ref object data)
        {
            return function;
        }

        /// <summary>
        /// Read-only locations silently drop the write. Otherwise the device is written first and
        /// the shadow is updated only after vwrite returns, so a vwrite that throws leaves the
        /// shadow unchanged.
        /// </summary>
        public void write(byte value)
        {
            if (Access != AccessType.ReadOnly)
            {
                vwrite(value);
                m_Shadow.u8 = value;
            }
        }
        public void write(ushort value)
        {
            if (Access != AccessType.ReadOnly)
            {
                vwrite(value);
                m_Shadow.u16 = value;
            }
        }
        public void write(uint value)
        {
            if (Access != AccessType.ReadOnly)
            {
                vwrite(value);
                m_Shadow.u32 = value;
            }
        }
        public void write(ulong value)
        {
            if (Access != AccessType.ReadOnly)
            {
                vwrite(value);
                m_Shadow.u64 = value;
            }
        }
        /// <summary>
        /// Overload resolution sends this to the float vwrite hook, which throws unless a subclass
        /// overrides it; the shadow changes only after that device write succeeds.
        /// </summary>
        public void WriteReal(float value)
        {
            if (Access != AccessType.ReadOnly)
            {
                vwrite(value);
                m_Shadow.RealFloat = value;
            }
        }
        public void WriteReal(double value)
        {
            if (Access != AccessType.ReadOnly)
            {
                vwrite(value);
                m_Shadow.RealDouble = value;
            }
        }
        /// <summary>
        /// The shadow answers when Access is WriteOnly, or WriteRead with maskedWrite true. Every
        /// other case, including ReadWrite whatever maskedWrite says, reads the device through
        /// vread. For example, WriteRead with maskedWrite false returns the device value.
        /// </summary>
        public void read(out byte rtrn, bool maskedWrite = false)
        {
            if (Access == AccessType.WriteOnly ||
                (Access == AccessType.WriteRead &&
                 maskedWrite != false))
            {
                rtrn = m_Shadow.u8;
            }
            else
            {
                vread(out rtrn);
            }
        }

        public void read(out ushort rtrn, bool maskedWrite = false)
        {
            if (Access == AccessType.WriteOnly ||
                (Access == AccessType.WriteRead &&
                 maskedWrite != false))
            {
                rtrn = m_Shadow.u16;
            }
            else
            {
                vread(out rtrn);
            }
        }
        public void read(out uint rtrn, bool maskedWrite = false)
        {
            if (Access == AccessType.WriteOnly ||
                (Access == AccessType.WriteRead &&
                 maskedWrite != false))
            {
                rtrn = m_Shadow.u32;
            }
            else
            {
                vread(out rtrn);
            }
        }
        public void read(out ulong rtrn, bool maskedWrite = false)
        {
            if (Access == AccessType.WriteOnly ||
                (Access == AccessType.WriteRead &&
                 maskedWrite != false))
            {
                rtrn = m_Shadow.u64;
            }
            else
            {
                vread(out rtrn);
            }
        }
        /// <summary>
        /// Same shadow rule as the integer reads; on the device path the float vread hook throws
        /// unless a subclass overrides it.
        /// </summary>
        public void ReadReal(out float rtrn, bool maskedWrite = false)
        {
            if (Access == AccessType.WriteOnly ||
                (Access == AccessType.WriteRead &&
                 maskedWrite != false))
            {
                rtrn = m_Shadow.RealFloat;
            }
            else
            {
                vread(out rtrn);
            }
        }
        public void ReadReal(out double rtrn, bool maskedWrite = false)
        {
            if (Access == AccessType.WriteOnly ||
                (Access == AccessType.WriteRead &&
                 maskedWrite != false))
            {
                rtrn = m_Shadow.RealDouble;
            }
            else
            {
                vread(out rtrn);
            }
        }

        /// <summary>
        /// The floating-point hooks throw by default, so ReadReal and WriteReal only reach the
        /// device in subclasses that override them.
        /// </summary>
        protected virtual void vread(out float rtrn)
        {
            throw new System.Exception("Address.vread(out float) not supported for address");
        }

        protected virtual void vread(out double rtrn)
        {
            throw new System.Exception("Address.vread(out double) not supported for address");
        }

        protected virtual void vwrite(float value)
        {
            throw new System.Exception("Address.vwrite(float) not supported for address");
        }


        protected virtual void vwrite(double value)
        {
            throw new System.Exception("Address.vwrite(float) not supported for address");
        }

        /// <summary>
        /// Passes the value, pause and packet list to vecho, then records the value in the shadow
        /// through update, and returns vecho's result. Read-only locations return 0 without
        /// touching the stream or the shadow.
        /// </summary>
        public int echoWrite(byte value, int pause, List<DataPacket> stream)
        {
            if (AccessType.ReadOnly != Access)
            {
                var ret = vecho(value, pause, stream);
                update(value);
                return ret;
            }
            return 0;
        }

        public int echoWrite(ushort value, int pause, List<DataPacket> stream)
        {
            if (AccessType.ReadOnly != Access)
            {
                var ret = vecho(value, pause, stream);
                update(value);
                return ret;
            }
            return 0;
        }

        public int echoWrite(uint value, int pause, List<DataPacket> stream)
        {
            if (AccessType.ReadOnly != Access)
            {
                var ret = vecho(value, pause, stream);
                update(value);
                return ret;
            }
            return 0;
        }

        public int echoWrite(ulong value, int pause, List<DataPacket> stream)
        {
            if (AccessType.ReadOnly != Access)
            {
                var ret = vecho(value, pause, stream);
                update(value);
                return ret;
            }
            return 0;
        }

        /// <summary>
        /// Shadow updates after echo writes go through these virtual methods, so a subclass can
        /// change what gets recorded.
        /// </summary>
        protected virtual void update(byte value)        
        {
            m_Shadow.u8 = value;
        }
        protected virtual void update(ushort value)
        {
            m_Shadow.u16 = value;
        }
        protected virtual void update(uint value)
        {
            m_Shadow.u32 = value;
        }
        protected virtual void update(ulong value)
        {
            m_Shadow.u64 = value;
        }

        /// <summary>
        /// The default echo hooks add nothing to the stream and report 0.
        /// </summary>
        protected virtual int vecho(byte          value, int pause, List<DataPacket> stream) { return 0;}
        protected virtual int vecho(ushort        value, int pause, List<DataPacket> stream) { return 0;}
        protected virtual int vecho(uint          value, int pause, List<DataPacket> stream) { return 0;}
        protected virtual int vecho(ulong         value, int pause, List<DataPacket> stream) { return 0;}


        /// <summary>
        /// bitWidth is preset to 0, so a read-only location reports width 0 together with a return
        /// of 0; otherwise both values come from vinfo.
        /// </summary>
        public int echoInfo(byte value, int pause, out uint bitWidth)
        {
            bitWidth = 0;
            if (AccessType.ReadOnly != Access)
            {
                return vinfo(value, pause, out bitWidth);
            }
            return 0;
        }

        public int echoInfo(ushort value, int pause, out uint bitWidth)
        {
            bitWidth = 0;
            if (AccessType.ReadOnly != Access)
            {
                return vinfo(value, pause, out bitWidth);
            }
		    return 0;
        }

        public int echoInfo(uint value, int pause, out uint bitWidth)
        {
            bitWidth = 0;
            if (AccessType.ReadOnly != Access)
            {
                return vinfo(value, pause, out bitWidth);
            }
            return 0;
        }

        public int echoInfo(ulong value, int pause, out uint bitWidth)
        {
            bitWidth = 0;

            if (AccessType.ReadOnly != Access)
            {
                return vinfo(value, pause, out bitWidth);
            }
            return 0;
        }

        /// <summary>
        /// The default info hooks report zero width and return 0.
        /// </summary>
        protected virtual int vinfo(byte          value, int pause, out uint bitWidth) { bitWidth = 0; return 0;}
        protected virtual int vinfo(ushort        value, int pause, out uint bitWidth) { bitWidth = 0; return 0; }
        protected virtual int vinfo(uint          value, int pause, out uint bitWidth) { bitWidth = 0; return 0; }
        protected virtual int vinfo(ulong         value, int pause, out uint bitWidth) { bitWidth = 0; return 0; }
    }
}
#endregion
