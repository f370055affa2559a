using System;

namespace Agilent.SAPhysics.PowerServo
{
    /// <summary>
    /// static class for the HW Setup selection.
    /// Note: this must match that in PS_Defs.h
    /// </summary>
    public static class HWSetupSelection
    {
        /// <summary>
        /// each is a bit selection
        /// </summary>
        public const UInt16 GeneratePulseArbSequence = 1;
        /// <summary>
        /// Flags combine with bitwise OR, e.g. SetupVsg | SetupVsa = 6. Each value must stay a
        /// distinct power of two.
        /// </summary>
        public const UInt16 SetupVsg = 2;
        public const UInt16 SetupVsa = 4;
        public const UInt16 SetVsgTestFreq = 8;
        public const UInt16 SetVsaTestFreq = 16;
    }
}
