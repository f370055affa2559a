/*
 * Runs two commands against the hardware known to the hardware manager. FIND walks every hardware
 * object and records each reprogrammable FPGA as a TargetAssembly. UPDATE checks the requested
 * file and target, then reprograms one FPGA from that file. Execute stores its parameters and a
 * fresh CompleteEventArgs in fields, so FireComplete has to run after Execute to deliver that
 * result. Listeners register with a Guid; FireComplete calls local handlers directly and remoting
 * proxies asynchronously, with CompleteCallback collecting their outcome, and add, remove and fire
 * lock the instance around the handler table.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting.Messaging;

using HADS;
using Agilent.ObtPhysics;
using Agilent.Physics;
using Agilent.Physics.Logging;

namespace Agilent.SAPhysics.AssemblyUpdate
{
    /// <summary>
    /// Hardware-facing algorithm that reports ExclusiveExecution as true; it also implements the
    /// handler registry of IAssemblyUpdateEventsAlgorithm, so it both does the work and notifies
    /// listeners.
    /// </summary>
    public class AssemblyUpdateAlgorithm : PhysicsAlgorithm, IAssemblyUpdateEventsAlgorithm
    {
        /// <summary>
        /// Parameters of the current Execute call; FireComplete also reads their Guid to decide
        /// which listeners to call when filtering is on.
        /// </summary>
        private AssemblyUpdateParameters m_Inputs;
        /// <summary>
        /// Result built by Execute and handed to listeners by FireComplete; it is replaced on every
        /// Execute.
        /// </summary>
        private CompleteEventArgs m_Outputs;

        /// <summary>
        /// Targets found by the last FIND; the same list object is cleared and refilled each time
        /// and is handed out as TargetAssemblies.
        /// </summary>
        private ArrayList m_PotentialTargets;
        /// <summary>
        /// Maps each registered CompleteHandler to the Guid it registered with; created on the
        /// first add, so it stays null until then.
        /// </summary>
        private Hashtable m_CompleteEventsHashtable;

        public AssemblyUpdateAlgorithm(PhysicsServer server)
            : base(server)
        {
            m_PotentialTargets = new ArrayList();
        }

        // Indicates that no other physics algorithms may run while this one is running.
        public override bool ExclusiveExecution
        {
            get { return true; }
        }

        /// <summary>
        /// An input check that fails, or an update that throws, is logged rather than rethrown. The
        /// finally attaches the errors collected during the run to the result, so listeners see
        /// warnings such as a missing file along with CommandExecuted.
        /// </summary>
        public override void Execute(IPhysicsParameters parameters)
        {
            try
            {
                m_Inputs = parameters as AssemblyUpdateParameters;
                m_Outputs = new CompleteEventArgs();

                switch (m_Inputs.Command)
                {
                    case CommandEnum.FIND:
                        FindProgramableAssemblies();
                        // The refreshed list becomes the result of FIND.
                        m_Outputs.TargetAssemblies = m_PotentialTargets;
                        break;

                    case CommandEnum.UPDATE:
                        // Programming is only attempted when the file and target are present;
                        // otherwise the warning logged by the check is the whole result.
                        if (CheckUpdateInputs())
                        {
                            try
                            {
                                UpdateProgramableAssemblies();
                            }
                            catch (Exception ex)
                            {
                                // Caught here so that CommandExecuted is still set after a failed
                                // update.
                                ErrorUtil.InsertAndTraceException(this,
                                ReportEnumType.TRACE_ERR_CRITICAL, null, ex);
                            }
                        }
                        break;
                }

                m_Outputs.CommandExecuted = m_Inputs.Command;
            }
            catch (Exception ex)
            {
                ErrorUtil.InsertAndTraceException(this,
                    ReportEnumType.TRACE_ERR_CRITICAL, null, ex);
            }
            finally
            {
                m_Outputs.setInformation(RetrieveErrorInfo());
            }
        }

        public override void FireComplete()
        {
            FireComplete(this, m_Outputs);
        }

        /// <summary>
        /// Returns false on the first failing check, after logging one warning: a null or empty
        /// file name, a file not on disk, or a missing target location, hardware or specifier.
        /// </summary>
        private bool CheckUpdateInputs()
        {
            if (m_Inputs.DataFileName == null ||
                m_Inputs.DataFileName.Length <= 0)
            {
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.TRACE_ERR_WARNING,
                    null, "No file pathname specified");
                return (false);
            }

            if (!File.Exists(m_Inputs.DataFileName))
            {
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.TRACE_ERR_WARNING,
                    null, "File not found: " + m_Inputs.DataFileName);
                return (false);
            }

            if (m_Inputs.TargetLocation == null ||
                m_Inputs.TargetLocation.TargetHw == null ||
                m_Inputs.TargetLocation.TargetSpecifier == null ||
                m_Inputs.TargetLocation.TargetSpecifier.Length <= 0)
            {
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.TRACE_ERR_WARNING,
                    null, "No target assembly specified");
                return (false);
            }

            return (true);
        }

        /// <summary>
        /// Each target's TargetSpecifier is the index of its entry in the PIM's assembly header
        /// array, written as a string. Header entries are comma-separated: field 0 is the hardware
        /// id, field 1 its revision and field 6 the description. An entry with fewer than seven
        /// fields throws into Execute's outer catch, and TargetAssemblies is then left unset.
        /// </summary>
        private void FindProgramableAssemblies()
        {
            TargetAssembly targetInfo;
            string descrip;
            string revision;
            string hwIdRev;
            string[] assemblyHeader;

            // Cleared first so results from earlier FIND calls don't pile up.
            m_PotentialTargets.Clear();
            PimObject[] hwObjects = System.Linq.Enumerable.ToArray(HardwareFactory.Instance.HardwareManager.GetAllHardware());
            foreach (Agilent.ObtPhysics.PimObject pim in hwObjects)
            {
                // exclude the RTOS HW and chassis
                if (pim is Agilent.ObtPhysics.PimM9300aReference)
                    continue;

                if (pim is Agilent.ObtPhysics.PimChassis)
                    continue;

                // Can we get a PIM_DiagAccess if this PIM
                IPimDiagAccess diagPim = pim as IPimDiagAccess;

                // Not a diagnostic PIM, so no programmable components, skip to next
                if (diagPim == null)
                    continue;

                // get a target entry for each programmable assembly in the PIM 
                // target specifier is index into FPGA header array in PIM
                diagPim.GetAssemblyHeader(out assemblyHeader);
                for (int index = 0; index < assemblyHeader.Length; index++)
                {
                    if (diagPim.IsFpgaReprogramable(index))
                    {
                        descrip = assemblyHeader[index].Split(',')[6];
                        hwIdRev = assemblyHeader[index].Split(',')[0];
                        revision = assemblyHeader[index].Split(',')[1];

                        targetInfo = new TargetAssembly();
                        targetInfo.TargetSpecifier = index.ToString();
                        targetInfo.TargetDescription = descrip;
                        // For example, an entry whose first two fields are 5 and 3 gives "5.3";
                        // UpdateProgramableAssemblies later keeps only the part before the first
                        // dot.
                        targetInfo.TargetHardwareIdRev = string.Format("{0}.{1}", hwIdRev, revision);
                        targetInfo.TargetRevision = diagPim.GetFPGAVersionCode(index);
                        targetInfo.UpdateFormat = diagPim.GetFpgaFileExtension();
                        // pim.Type is later cast back to HwDeploymentType to look the same PIM up
                        // again during UPDATE.
                        targetInfo.TargetHw = pim.Type;
                        m_PotentialTargets.Add(targetInfo);
                    }
                }
            }
        }

        /// <summary>
        /// The device id is the part of TargetHardwareIdRev before its first '.', so "5.3" gives
        /// "5"; the TargetSpecifier index is not used here.
        /// </summary>
        private void UpdateProgramableAssemblies()
        {
            string targetDeviceId = m_Inputs.TargetLocation.TargetHardwareIdRev.Split('.')[0];

            PhysicsTrace.Trace(TraceEventType.Information, "Programming FPGA: " + m_Inputs.DataFileName);
            // Shutdown stays deferred for the whole reprogramming and is restored in the finally,
            // even if FpgaReprogram throws.
            Agilent.ObtPhysics.HardwareManager.DeferShutdown = true;
            try
            {
                bool success = false;
                Agilent.ObtPhysics.HwDeploymentType hwType = (Agilent.ObtPhysics.HwDeploymentType)m_Inputs.TargetLocation.TargetHw;
                IPimDiagAccess diagPim = HardwareFactory.Instance.HardwareManager.GetHardware(hwType) as IPimDiagAccess;
                // If the hardware isn't found or has no diagnostic access, success stays false and
                // the same warning as a failed reprogram is logged.
                if (diagPim != null)
                {
                    success = diagPim.FpgaReprogram(targetDeviceId, m_Inputs.DataFileName);
                }
                if (!success)
                {
                    ErrorUtil.InsertAndTraceError(this,
                        ReportEnumType.TRACE_ERR_WARNING, null,
                        " Could not find assembly to perform update");
                }
            }
            finally
            {
                Agilent.ObtPhysics.HardwareManager.DeferShutdown = false;
            }
        }

        /// <summary>
        /// Registering the same handler twice keeps the first Guid. Past 200 entries each add
        /// traces a critical message, but the add still succeeds.
        /// </summary>
        public void AddCompleteEventHandler(CompleteHandler handler, Guid guid)
        {
            System.Threading.Monitor.Enter(this);

            if (m_CompleteEventsHashtable == null)
            {
                m_CompleteEventsHashtable = new System.Collections.Hashtable();
            }

            if (m_CompleteEventsHashtable.ContainsKey(handler) == false)
            {
                m_CompleteEventsHashtable.Add(handler, guid);
                if (m_CompleteEventsHashtable.Count > 200) // use some higher value if there are concerns
                    PhysicsTrace.Trace(TraceEventType.Critical, "AssemblyUpdateAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");

            }

            System.Threading.Monitor.Exit(this);

        }

        /// <summary>
        /// The guid argument is not used: removal is by handler alone, and removing an unknown
        /// handler does nothing.
        /// </summary>
        public void RemoveCompleteEventHandler(CompleteHandler handler, Guid guid)
        {
            System.Threading.Monitor.Enter(this);

            if (m_CompleteEventsHashtable != null)
            {
                m_CompleteEventsHashtable.Remove(handler);
            }

            System.Threading.Monitor.Exit(this);
        }

        /// <summary>
        /// Returns at once if no handler was ever added. Otherwise the keys are first copied to a
        /// list, so that a handler removed during the loop does not disturb enumeration of the
        /// table.
        /// </summary>
        public void FireComplete(object sender, object args)
        {
            if (m_CompleteEventsHashtable == null)
            {
                return;
            }

            System.Threading.Monitor.Enter(this);

            IEnumerator e = m_CompleteEventsHashtable.Keys.GetEnumerator();

            // this is done to copy the collection for enumeration in the case that
            // an enumerated event makes a Remove from m_CompleteEventHashtable
            ArrayList temp = new ArrayList();

            // Enumerate the event handler list and call each Event Handler
            while (e.MoveNext())
            {
                temp.Add(e.Current);
            }

            // Reset the enumerator to our copy of the collection
            e = temp.GetEnumerator();

            while (e.MoveNext())
            {
                CompleteHandler handler = null;

                try
                {
                    handler = ((CompleteHandler)e.Current);

                    // The Guid is looked up per handler. When filtering is on, only handlers whose
                    // Guid equals the Guid in the current Execute's parameters are called.
                    Guid sendersGuid = (Guid)m_CompleteEventsHashtable[handler];

                    // only invoke handler if EventFilterLevel == none or sender has matching Guid
                    if (EventFilterLevel == EventFilterLevel.none || sendersGuid == m_Inputs.Guid)
                    {
                        // A handler behind a remoting transparent proxy is called with BeginInvoke
                        // so a slow client does not hold up the loop; local handlers are called
                        // synchronously on this thread.
                        if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(handler.Target))
                            handler.BeginInvoke(this, args, CompleteCallback, null);
                        else
                            handler.Invoke(this, args);
                    }

                }

                catch (Exception ex)
                {
                    PhysicsTrace.TraceException("AssemblyUpdateAlgorithm.FireComplete()", ex);

                    // A socket error is taken to mean the client is gone, so its handler is
                    // dropped. Any other exception is only traced, and that handler stays
                    // registered.
                    if ((handler == null) || (ex is SocketException))
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "AssemblyUpdateAlgorithm.FireComplete() - Client disconnected, removing from hashtable");
                        m_CompleteEventsHashtable.Remove(handler);
                    }

                }
            }

            System.Threading.Monitor.Exit(this);
        }

        /// <summary>
        /// Runs when an asynchronous call started by FireComplete ends. EndInvoke rethrows whatever
        /// the remote call raised, and a socket error removes that handler under the same instance
        /// lock.
        /// </summary>
        public void CompleteCallback(IAsyncResult result)
        {
            CompleteHandler handler = null;
            try
            {
                AsyncResult oResult = (AsyncResult)result;
                handler = (CompleteHandler)oResult.AsyncDelegate;
                handler.EndInvoke(oResult);
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("AssemblyUpdateAlgorithm.CompleteCallback()", ex);

                if ((handler == null) || (ex is SocketException))
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "AssemblyUpdateAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");
                    lock (this) m_CompleteEventsHashtable.Remove(handler);
                }
            }
        }
    }
}
