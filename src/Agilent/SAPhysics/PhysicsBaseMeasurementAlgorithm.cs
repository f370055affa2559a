using System;
using Agilent.Physics;


namespace Agilent.SAPhysics
{
    /// <summary>
    /// Extension methods to ease recording and tracing of physics errors
    /// </summary>
    static internal class ErrorUtil
    {
        /// <summary>
        /// Error with null context is a method name that triggers the error
        /// No message is a generic "Error"
        /// Inserts the error into the ADS error stack and writes it to the trace file
        /// </summary>
        /// <param name="errorType">ADS error to be reported</param>
        /// <param name="context">Context of the error, if null - method name</param>
        /// <param name="message">Message, if null - the word error</param>
        public static void InsertAndTraceError(this PhysicsAlgorithm algorithm,
            ReportEnumType errorType, string context = null, string message = null)
        {
            // Frame 2 skips GetMethodFullName and this method, which names the method that called
            // InsertAndTraceError.
            if (context == null)
            {
                // get the name of the calling method.
                context = GetMethodFullName(2);
            }
            if (message == null)
                message = "Error";
 
            // For example, context "Foo.Bar" with no message gives "Foo.Bar - Error", both in the
            // trace and on the error stack.
            string traceMsg = context + " - " + message;
            Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Error, traceMsg);
            algorithm.insertError(errorType, traceMsg);
        }

        /// <summary>
        /// Error with null context is a method name that triggers the error
        /// Inserts the error into the ADS error stack and writes it to the trace file
        /// </summary>
        /// <param name="errorType">ADS error to be reported</param>
        /// <param name="context">Context of the error, if null - method name</param>
        /// <param name="ex">Exception whose message is reported</param>
        public static void InsertAndTraceException(this PhysicsAlgorithm algorithm,
            ReportEnumType errorType, string context, Exception ex)
        {
            if (context == null)
            {
                // get the name of the calling method.
                context = GetMethodFullName(2);
            }
            // trace the full exception including stack trace
            Agilent.Physics.Logging.PhysicsTrace.TraceException(context, ex);
            // The trace gets the whole exception, but the error stack gets only "context -
            // message".
            algorithm.insertError(errorType, context + " - " + ex.Message);
        }

        /// <summary>
        /// Gets the name of the method calling the current
        /// </summary>
        /// <param name="stackframe">Method stackframe, 1 meaning current</param>
        /// <returns></returns>
        public static string GetMethodFullName(int stackframe = 1)
        {
            // Frame 0 is GetMethodFullName itself, so the default of 1 names its direct caller.
            // Passing false skips reading file and line information.
            var stackFrame = new System.Diagnostics.StackFrame(stackframe, false);
            // DeclaringType.Name is the short type name without its namespace, as in "Foo.Bar".
            return stackFrame.GetMethod().DeclaringType.Name + "." + stackFrame.GetMethod().Name;
        }
    }

    /// <summary>
    /// Original physics base
    /// </summary>
    public class PhysicsBaseMeasurementAlgorithm : PhysicsAlgorithm
    {
        protected Agilent.ObtPhysics.HardwareManager m_HardwareManager;
        protected HADS.ResourceManager m_ResourceManager;
        protected HADS.CaptureManager m_CaptureManager;
        protected Agilent.ObtPhysics.StatusReporter m_StatusReporter;
        protected Agilent.ObtPhysics.IPimReceiver m_Receiver = null;
        protected Agilent.ObtPhysics.IPimReceiver m_realReceiver = null;
        protected Agilent.ObtPhysics.IPimReceiver m_virtualReceiver = null;
        protected Agilent.ObtPhysics.IPimReference m_Reference = null;
        protected Agilent.ObtPhysics.PimChassis m_Chassis;
        /// <summary>
        /// This field is static, so every instance of every derived algorithm shares the one flag.
        /// </summary>
        protected static bool m_oneRefError = false;
   
        protected PhysicsBaseMeasurementAlgorithm(PhysicsServer server) : base(server)
        {
            // All of these are process-wide instances, so every algorithm built on this base
            // shares the same managers and hardware.
            m_HardwareManager = HADS.HardwareFactory.Instance.HardwareManager;
            m_CaptureManager = HADS.CaptureManager.Instance;
            m_ResourceManager = HADS.ResourceManager.Instance;
            m_StatusReporter = Agilent.ObtPhysics.StatusReporter.Instance;
            m_realReceiver = m_HardwareManager.GetReceiver();
            // m_Receiver starts as the real receiver; the real and virtual receivers are also kept
            // in their own fields.
            m_Receiver = m_realReceiver;
            m_virtualReceiver = m_HardwareManager.GetVirtualReceiver();
         
            // These are direct casts, so hardware of another type throws InvalidCastException in
            // the constructor instead of leaving the field null.
            m_Reference =
                    (Agilent.ObtPhysics.IPimReference)m_HardwareManager.GetHardware(
                        Agilent.ObtPhysics.HwDeploymentType.Reference);

            //get the instance
            m_Chassis = (Agilent.ObtPhysics.PimChassis)
                    (m_HardwareManager.GetHardware(Agilent.ObtPhysics.HwDeploymentType.Chassis));
        }
    }
}
