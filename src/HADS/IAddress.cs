using System;
using System.Linq;


using System.Collections.Generic;


namespace HADS
{
    /// <summary>
    /// Address Map Address "address word" properties
    /// </summary>
    public interface IAddress
    {

        /// <summary>
        /// Data_Ctrl -- Special passthrough for the HAL
        /// </summary>
        /// <param name="function"> Defines intent </param>
        /// <param name="data">The data container / structure  (now boxed)</param>
        /// <returns>  IV_S32 ok or NOT_OK </returns>
        Int32 Ctrl(Int32 function, ref Object data);




        //User Access which sets the current value property

        /// <summary>
        /// sets 'current' to 'value', sends 'current' to device
        /// </summary>
        /// <param name="data">new value for 'current'</param>
        void write(byte data);
        /// <summary>
        /// sets 'current' to 'value', sends 'current' to device
        /// </summary>
        /// <param name="data">new value for 'current'</param>
        void write(UInt16 data);
        /// <summary>
        /// sets 'current' to 'value', sends 'current' to device
        /// </summary>
        /// <param name="data">new value for 'current'</param>
        void write(UInt32 data);
        /// <summary>
        /// Write an EEPROM as UInt64's - must be an EEPROM address
        /// </summary>
        /// <param name="data">new value for 'current'</param>
        void write(UInt64 data);






        /// <summary>
        /// Writes the float value by recasting the bits into an unsigned Int32.
        /// No translation factor is used.
        /// Communications are translated to the the device as required.
        /// </summary>
        void WriteReal(float data);

        /// <summary>
        /// Writes the double value by recasting the bits into an unsigned Int64.  
        /// No translation factor is used.
        /// Communications are translated to the the device as required.
        /// </summary>
        void WriteReal(double data);


        /// <summary>
        ///As with write, this gets the 'current' value from device, the returned value is the Address Map property 'current' 
        ///also a data retrieval where the data is dependent upon data length bits = sizeof(type).  C# does not allow implicit 
        ///cast but we are allowed to compromise static type checking for speed of the implicit cast and allow the compiler to 
        ///assume we know what we are doing.  If the typof an EEPROM operation the read will be an atomic read.

        /// </summary>
        /// <param name="rtrn">The return type.</param>
        /// <param name="maskedWrite">if true check all other bits and only update the non atomic ouput</param>
        void read(out byte rtrn, bool maskedWrite=false);
        /// <summary>
        /// Gets an UInt16 - a push_back value as the static cast is not be used  with a read command.
        /// </summary>
        /// <param name="rtrn">The return type.</param>
        /// <param name="maskedWrite">if true check all other bits and only update the non atomic ouput</param>
        void read(out UInt16 rtrn, bool maskedWrite=false);
        /// <summary>
        /// Gets an UInt32 - a push_back value as the static cast is not be used  with a read command.
        /// </summary>
        /// <param name="rtrn">The return type.</param>
        /// <param name="maskedWrite">if true check all other bits and only update the non atomic ouput</param>
        void read(out UInt32 rtrn, bool maskedWrite = false);
        /// <summary>
        /// Gets an UInt64 - a push_back value as the static cast is not be used  with a read command. Required for EEPROM reads
        /// </summary>
        /// <param name="rtrn">The return type.</param>
        /// <param name="maskedWrite">if true check all other bits and only update the non atomic ouput</param>
        void read(out UInt64 rtrn, bool maskedWrite = false);





        /// <summary>
        /// Reads a float value by recasting the bits from an unsigned Int32 to a float.
        /// No translation factor is used.
        /// Communications are translated to the the device as required.
        /// </summary>
        void ReadReal(out float rtrn, bool maskedWrite = false);
        /// <summary>
        /// Reads a float value by recasting the bits from an unsigned Int64 to a double.
        /// No translation factor is used.
        /// Communications are translated to the the device as required.
        /// </summary>
        void ReadReal(out double rtrn, bool maskedWrite = false);



        /// <summary>
        /// used to construct SA scpi commands.
        /// </summary>
        /// <param name="value">the write value</param>
        /// <param name="pause">extra time if we must</param>
        /// <param name="stream">the collection of data packet items to be sent.</param>
        Int32 echoWrite(Byte value, Int32 pause, List<DataPacket> stream);
        /// <summary>
        /// used to construct SA scpi commands.
        /// </summary>
        /// <param name="value">the write value</param>
        /// <param name="pause">extra time if we must</param>
        /// <param name="stream">the collection of data packet items to be sent.</param>
        Int32 echoWrite(UInt16 value, Int32 pause, List<DataPacket> stream);
        /// <summary>
        /// used to construct SA scpi commands.
        /// </summary>
        /// <param name="value">the write value</param>
        /// <param name="pause">extra time if we must</param>
        /// <param name="stream">the collection of data packet items to be sent.</param>
        Int32 echoWrite(UInt32 value, Int32 pause, List<DataPacket> stream);
        /// <summary>
        /// used to construct SA scpi commands.
        /// </summary>
        /// <param name="value">the write value</param>
        /// <param name="pause">extra time if we must</param>
        /// <param name="stream">the collection of data packet items to be sent.</param>
        Int32 echoWrite(UInt64 value, Int32 pause, List<DataPacket> stream);

        /// <summary>
        /// Builds an SA Info dialog.
        /// </summary>
        Int32 echoInfo(Byte value, Int32 pause, out UInt32 bitWidth);
        /// <summary>
        /// Builds an SA Info dialog.
        /// </summary>
        Int32 echoInfo(UInt16 value, Int32 pause, out UInt32 bitWidth);
        /// <summary>
        /// Builds an SA Info dialog.
        /// </summary>
        Int32 echoInfo(UInt32 value, Int32 pause, out UInt32 bitWidth);
        /// <summary>
        /// Builds an SA Info dialog.
        /// </summary>
        Int32 echoInfo(UInt64 value, Int32 pause, out UInt32 bitWidth);


        /// <summary>
        /// Sets the address type string.
        /// </summary>
        void SetAddressTypeString(String addressType);

        void Init();


        /// <summary>
        /// inherited size of the packet . 
        /// </summary>
        UInt32 Size{ get; set; }
        /// <summary>
        /// R/W/RW_
        /// </summary>
        /// <remarks>
        /// AccessType? Readwrite = comes from settings due to configuration, <para></para>
        /// ReadOnly = comes from settings due to configuration, <para></para>
        /// WriteOnly = comes from settings due to configuration,<para></para>
        /// WriteRead = comes from settings due to configuration or internal workik write then read functional no matter what the settings say
        /// </remarks>
        AccessType Access { get; set; }

        /// <summary>
        /// Getter only, unlike Access. Nothing in this interface ties the two values together.
        /// </summary>
        AccessType DefaultAccess { get; }

        /// <summary>
        /// Sets or reads the useFloatingPointValues bool
        /// This is set by the initialization from settings.  Floating point is not fully implemented. 
        /// </summary>
        Boolean UseFloatingPointValues {  get; }
    }
}
