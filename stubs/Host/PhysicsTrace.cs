// Stand-in for the PhysicsServer host's trace facility (Agilent.Physics.Logging.PhysicsTrace).
// Writes to System.Diagnostics.Trace, filtered by the trace level the factory sets.
using System;
using System.Diagnostics;

namespace Agilent.Physics.Logging
{
    public static class PhysicsTrace
    {
        private static SourceLevels sm_TraceLevel = SourceLevels.Critical;

        public static SourceLevels TraceLevel
        {
            get { return sm_TraceLevel; }
            set { sm_TraceLevel = value; }
        }

        public static void Trace(TraceEventType eventType, string message)
        {
            if (((int)sm_TraceLevel & (int)eventType) != 0)
            {
                System.Diagnostics.Trace.WriteLine(eventType + ": " + message);
            }
        }

        public static void TraceException(string context, Exception exception)
        {
            Trace(TraceEventType.Error, context + " - " + exception);
        }

        /// <summary>0 = critical only, 1 = errors, 2 = warnings, 3 = information, 4 and above = verbose.</summary>
        public static SourceLevels ConvertIntToTraceLevel(int level)
        {
            switch (level)
            {
                case 0: return SourceLevels.Critical;
                case 1: return SourceLevels.Error;
                case 2: return SourceLevels.Warning;
                case 3: return SourceLevels.Information;
                default: return level < 0 ? SourceLevels.Off : SourceLevels.Verbose;
            }
        }

        public static int ConvertTraceLevelToInt(SourceLevels level)
        {
            switch (level)
            {
                case SourceLevels.Off: return -1;
                case SourceLevels.Critical: return 0;
                case SourceLevels.Error: return 1;
                case SourceLevels.Warning: return 2;
                case SourceLevels.Information: return 3;
                default: return 4;
            }
        }
    }
}
