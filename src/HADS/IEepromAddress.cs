using System;
using System.Linq;



namespace HADS
{
    /// <summary>
    /// Address Map EEPROM Address "address word" properties
    /// </summary>
    public interface IEepromAddress:IAddress 
    {
        /// <summary>
        /// Maximum address.
        /// </summary>
        Int32  MaxAddress {  get; }

        /// <summary>
       	///  legacy.  Complicated why this fits in so well into the IEepromAddress design
        ///  in that EEPROM data caching is handled by the Slots,  the setting is part of the address reference DNA
        ///  but treate separately so just to code the slot num in this:<para></para>
        ///  the DNA is about 70% the same for all writes SetupVSG/SA GeneratePulse etc spending 50 bytes+ per call to insert a 20byte array with a few values
        /// </summary>
        Int32 SlotValue {  get; } 

        
        /// <summary>
        /// Cache read.  
        /// </summary>
        /// <param name="byteCount">not really used, most of the time we ask for the 20 bytes avoiding a lot of costly marshaling operations</param>
        /// <param name="trgtPtr">The "this" address of a caching array</param>
        /// <param name="startOffset">The offset from the EEPROM beginning for the data we want.</param>
        void read(Int32 byteCount, Byte[] trgtPtr, Int32 startOffset);
        /// <summary>
        /// Cache write.  
        /// </summary>
        /// <param name="byteCount">not really used, most of the time we ask for the 20 bytes avoiding a lot of costly marshaling operations</param>
        /// <param name="trgtPtr">The "this" address of a caching array</param>
        /// <param name="startOffset">The offset from the EEPROM beginning for the data we want.</param>
        void write(Int32 byteCount, Byte[] trgtPtr, Int32 startOffset);
    }
}
