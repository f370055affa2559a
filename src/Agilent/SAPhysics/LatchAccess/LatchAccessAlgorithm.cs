/*
 * Lets a caller set lock states and values on hardware latches by name, then read values and lock
 * states back, and report the results through a complete event. Execute runs four steps in a fixed
 * order: write locks, write values, read values, read locks. The reads fill two hashtables that
 * are copied into CompleteEventArgs in a finally block, so results are published even when a step
 * throws. Each latch name is resolved on every access through the hardware manager to an
 * IPimLatchAccess; names in DummyLatches never reach hardware. Complete handlers sit in a
 * hashtable keyed by handler with the client Guid, guarded by a monitor on this instance, and
 * remote proxies are invoked asynchronously.
 */
using System;
using System.Collections;
using System.Diagnostics;

using Agilent.Physics;
using Agilent.Physics.Logging;
using Agilent.ObtPhysics;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting;
using System.Net.Sockets;
using System.Threading;

namespace Agilent.SAPhysics.LatchAccess
{
    public class LatchAccessAlgorithm : PhysicsAlgorithm, ILatchAccessEventsAlgorithm
    {
        /// <summary>
        /// Request of the current Execute; FireComplete also reads its Guid to decide which
        /// handlers receive the event.
        /// </summary>
        private LatchAccessParameters m_Inputs;
        /// <summary>
        /// Result of the most recent Execute, kept until the next run replaces it.
        /// </summary>
        private CompleteEventArgs m_Outputs;
        /// <summary>
        /// Maps each registered handler to its client Guid; created on the first add, so it is null
        /// until a handler registers.
        /// </summary>
        private Hashtable m_CompleteEventsHashtable;
        /// <summary>
        /// Read results keyed by latch name: a boxed ulong for single-element latches, a ulong[]
        /// for multi-element ones.
        /// </summary>
        private Hashtable m_LatchValues = new Hashtable();
        private Hashtable m_LatchLockStates = new Hashtable();
        /// <summary>
        /// Every supported name as "prefix name", plus the dummy names; used when a read list
        /// contains "ALL".
        /// </summary>
        private List<string> m_LatchNames = new List<string>();
        // Dummy latches that throw an exception if they don't exist. This confuses Keysight.SA.VarInput.dll (i.e., Fine Tune sweep mode fails).
        private readonly string[] DummyLatches = new string[] {
            "TRIG INT_EN_LXI_TICK",  // Called ADC_DXI_SW_CLK internally
        };

        /// <summary>
        /// LatchAccessAlgorithm constructor
        /// </summary>
        /// <param name="server">The PhysicsServer in control of physics hardware.</param>
        public LatchAccessAlgorithm(PhysicsServer server)
            : base(server)
        {
            m_LatchValues = new Hashtable();
            m_LatchLockStates = new Hashtable();
            m_LatchNames = new List<string>();

            // The name list reflects the hardware reported at construction time and is not rebuilt
            // by Execute.
            GetAllSupportedLatchNames();
        }

        public override bool ExclusiveExecution
        {
            get
            {
                return true;
            }
        }

        public override void Execute(IPhysicsParameters parameters)
        {
            try
            {
                // The as cast gives null for any other parameter type; the first step then throws
                // and the catch below logs it.
                m_Inputs = parameters as LatchAccessParameters;
                m_Outputs = new CompleteEventArgs();
                // Clearing keeps results to this call only, and Hashtable.Add would throw on keys
                // left from a previous run.
                m_LatchValues.Clear();
                m_LatchLockStates.Clear();

                // Writes come before reads, so the values and lock states read back include the
                // changes made by this same call.
                WriteLatchLockStates();
                WriteLatchValues();
                ReadLatchValues();
                ReadLatchLockStates();
            }
            catch (Exception e)
            {
                // A failure skips the remaining steps; whatever was read before it is still
                // published by the finally block.
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.FpgaError, null, e);
            }
            finally
            {
                // Runs after success or failure, so FireComplete always has outputs to send.
                m_Outputs.SetValues(m_LatchValues);
                m_Outputs.SetLockStates(m_LatchLockStates);
                m_Outputs.setInformation(RetrieveErrorInfo());
            }
        }

        public override void FireComplete()
        {
            FireComplete(this, m_Outputs);
        }

        /// <summary>
        /// When set value priority has 0 elements, then just write every latch contained in the setlock table. The order isn't important
        /// If setvalue priority has more than zero elements, then the setvaluetable is written in that order
        /// This is because each latch can have an unique IDL transaction size, so combining different latches together for block setting might
        /// not work well.
        /// </summary>
        private void WriteLatchLockStates()
        {
            foreach (string key in m_Inputs.SetLockStateTable.Keys)
            {
                if (CheckDummyLatch(key)) continue;
                // Each table value must be a boxed bool, otherwise the cast throws and ends
                // Execute.
                bool lockstate = (bool)m_Inputs.SetLockStateTable[key];
                GetSupportModule(key).Lock = lockstate;
            }
        }

        private void WriteLatchValues()
        {
            ICollection writeOrder;
            // A non-empty priority list decides both which names are written and their order;
            // table keys missing from it are not written, and each listed name is looked up in
            // SetValueTable.
            if (m_Inputs.SetValuePriority.Count != 0)
            {
                writeOrder = m_Inputs.SetValuePriority;
            }
            else
            {
                writeOrder = m_Inputs.SetValueTable.Keys;
            }
            foreach (string key in writeOrder)
            {
                if (CheckDummyLatch(key)) continue;
                IPimLatchAccess intfc = GetSupportModule(key);
                // A single-element latch expects a boxed ulong in the table.
                if (intfc.NumberOfElements <= 1)
                {
                    ulong latchval = (ulong)m_Inputs.SetValueTable[key];
                    intfc.Set(latchval);
                }
                else
                {
                    // Continuous-stream latches are logged as an error and skipped; the loop goes
                    // on with the next name.
                    if (intfc.ContinuousDataStream)
                    {
                        ErrorUtil.InsertAndTraceError(this, ReportEnumType.FpgaError, null, "ContinuousDataStream latch not supported");
                    }
                    else
                    {
                        ulong[] latchval = new ulong[1];
                        // A multi-element latch accepts either one ulong, wrapped into a
                        // one-element array (5UL becomes {5}), or a ulong[] passed through
                        // unchanged.
                        if (m_Inputs.SetValueTable[key].GetType() == Type.GetType("System.UInt64"))
                        {
                            latchval[0] = (ulong)(m_Inputs.SetValueTable[key]);
                        }
                        else
                        {
                            latchval = (ulong[])m_Inputs.SetValueTable[key];
                        }
                        intfc.Set(latchval);
                    }
                }                
            }
        }

        private void ReadLatchValues()
        {
            // "ALL" anywhere in the list reads every known name, and the other entries of the list
            // are ignored.
            if (m_Inputs.ReadValueArrayList.Contains("ALL"))
            {
                foreach (string key in m_LatchNames)
                {
                    if (CheckDummyLatch(key))
                    {
                        // Dummy names are reported as 0 without touching hardware.
                        m_LatchValues.Add(key, (ulong)0);
                        continue;
                    }
                    IPimLatchAccess intfc = GetSupportModule(key);
                    if (intfc.NumberOfElements <= 1)
                    {
                        m_LatchValues.Add(key, intfc.Value);
                    }
                    else if (intfc.ContinuousDataStream)
                    {
                        // Continuous-stream latches get no entry in the results.
                        ErrorUtil.InsertAndTraceError(this, ReportEnumType.FpgaError, null, "ContinuousDataStream latch not supported");
                    }
                    else
                    {
                        // The buffer is sized from NumberOfElements and filled in place by Get.
                        ulong[] newValues = new ulong[intfc.NumberOfElements];
                        intfc.Get(newValues);
                        // A name repeated in the request makes Add throw, which ends the remaining
                        // steps.
                        m_LatchValues.Add(key, newValues);
                    }
                }
            }
            else
            {
                foreach (string key in m_Inputs.ReadValueArrayList)
                {
                    if (CheckDummyLatch(key))
                    {
                        m_LatchValues.Add(key, (ulong)0);
                        continue;
                    }
                    IPimLatchAccess intfc = GetSupportModule(key);
                    int numberOfElements = intfc.NumberOfElements;
                    if (numberOfElements <= 1)
                    {
                        m_LatchValues.Add(key, intfc.Value);
                    }
                    else if (intfc.ContinuousDataStream)
                    {
                        ErrorUtil.InsertAndTraceError(this, ReportEnumType.FpgaError, null, "ContinuousDataStream latch not supported");
                    }
                    else
                    {
                        ulong[] newValues = new ulong[numberOfElements];
                        intfc.Get(newValues);
                        m_LatchValues.Add(key, newValues);
                    }
                }
            }
        }

        private void ReadLatchLockStates()
        {
            // Same "ALL" rule as for values; dummy names report false.
            if (m_Inputs.ReadLockStateArrayList.Contains("ALL"))
            {
                foreach (string key in m_LatchNames)
                {
                    if (CheckDummyLatch(key))
                    {
                        m_LatchLockStates.Add(key, false);
                        continue;
                    }
                    IPimLatchAccess intfc = GetSupportModule(key);
                    m_LatchLockStates.Add(key, intfc.Lock);
                }
            }
            else
            {
                foreach (string key in m_Inputs.ReadLockStateArrayList)
                {
                    if (CheckDummyLatch(key))
                    {
                        m_LatchLockStates.Add(key, false);
                        continue;
                    }
                    IPimLatchAccess intfc = GetSupportModule(key);
                    m_LatchLockStates.Add(key, intfc.Lock);
                }
            }
        }

        /// <summary>
        /// The hardware manager maps the full name to a module and gives back the latch name to use
        /// inside it; null is returned when the module does not implement IPimDiagAccess.
        /// </summary>
        private IPimLatchAccess GetSupportModule(string latchName)
        {
            string latch;
            IPimDiagAccess pim;
            pim = HADS.HardwareFactory.Instance.HardwareManager.GetSupportModule(latchName, out latch) as IPimDiagAccess;
            if (pim != null)
            {
                return pim.GetLatch(latch);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Get Latch set from the IPimLatchAccess.GetSupportedLatchNames method from every module supporting this interface and put into 
        /// a list to later validate against the user's input on which latches to read and/or write.
        /// </summary>
        private void GetAllSupportedLatchNames()
        {
            foreach( PimObject pim in HADS.HardwareFactory.Instance.HardwareManager.GetAllHardware() )
            {
                var latchAccess = pim as IPimDiagAccess;
                if ( latchAccess != null )
                {
                    // Names are built as prefix, space, latch name, for example prefix "A" and
                    // latch "B" give "A B", the form later passed to GetSupportModule.
                    string prefix = HADS.HardwareFactory.Instance.HardwareManager.GetPrefix( pim );
                    foreach ( var supportedLatchName in latchAccess.GetSupportedLatchNames() )
                    {
                        m_LatchNames.Add( string.Format("{0} {1}", prefix, supportedLatchName) ) ;
                    }
                }
            }
            // Dummy names are appended so that "ALL" requests report them as well.
            for(int i=0; i < DummyLatches.Length; i++)
            {
                m_LatchNames.Add(DummyLatches[i]);
            }
        }

        // Check if the latch name is in the dummyLatches array.
        private bool CheckDummyLatch(string latchName)
        {
            // Exact, case-sensitive match against each dummy name.
            for (int i = 0; i < DummyLatches.Length; i++)
            {
                if (DummyLatches[i] == latchName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Add BeginInvoke to guard against remote client closure
        /// </summary>
        public void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid)
        {
            // The monitor on this instance serializes changes with RemoveCompleteEventHandler,
            // FireComplete and CompleteCallback.
            Monitor.Enter(this);
            if (m_CompleteEventsHashtable == null)
                m_CompleteEventsHashtable = new Hashtable();
            // A handler is registered only once; adding it again with another Guid keeps the first
            // Guid.
            if (!m_CompleteEventsHashtable.ContainsKey(handler))
            {
                m_CompleteEventsHashtable.Add(handler, guid);
                // Past 200 handlers only a trace is written; the handler is still kept.
                if (m_CompleteEventsHashtable.Count > 200)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "LatchAccessAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
                }
            }
            Monitor.Exit(this);
        }

        public void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid)
        {
            Monitor.Enter(this);
            if (m_CompleteEventsHashtable != null)
            {
                // Hashtable.Remove does nothing when the handler is not registered.
                m_CompleteEventsHashtable.Remove(handler);
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Fire complete event. Catch the exception for a disconnected client, and remove the 
        /// disconnected client from the hashtable
        /// </summary>
        public void FireComplete(object sender, object args)
        {
            if (m_CompleteEventsHashtable == null)
                return;
            Monitor.Enter(this);
            // Keys are copied into a list first so that handlers can be removed from the table
            // while iterating.
            IEnumerator ienum = m_CompleteEventsHashtable.Keys.GetEnumerator();
            ArrayList arrayList = new ArrayList();

            while (ienum.MoveNext())
                arrayList.Add(ienum.Current);
            ienum = arrayList.GetEnumerator();

            while (ienum.MoveNext())
            {
                CompleteEventHandler handler = null;
                try
                {
                    handler = (CompleteEventHandler)ienum.Current;
                    Guid clientGuid = (Guid)m_CompleteEventsHashtable[handler];
                    // With filtering off every handler is called; otherwise only handlers whose
                    // Guid matches the Guid of the current request.
                    if (EventFilterLevel == EventFilterLevel.None || clientGuid == m_Inputs.Guid)
                    {
                        // Remote proxies are called with BeginInvoke so the loop does not wait on
                        // the client; local handlers run synchronously and their exceptions are
                        // caught below.
                        if (RemotingServices.IsTransparentProxy(handler.Target))
                        {
                            handler.BeginInvoke(this, args,
                                new AsyncCallback(CompleteCallback), null);
                        }
                        else
                        {
                            handler.Invoke(this, args);
                        }
                    }
                }
                catch (Exception ex)
                {
                    PhysicsTrace.TraceException("LatchAccessAlgorithm.FireComplete()", ex);
                    // Only a SocketException or a failed handler cast removes the entry; other
                    // exceptions leave the handler registered.
                    if (handler == null || ex is SocketException)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "LatchAccessAlgorithm.FireComplete() - Client disconnected, removing from hashtable");
                        m_CompleteEventsHashtable.Remove(handler);
                    }
                }
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Completion of an asynchronous remote call: EndInvoke rethrows the call's exception, and
        /// a socket failure unregisters that client under the lock.
        /// </summary>
        public void CompleteCallback(IAsyncResult result)
        {
            CompleteEventHandler handler = null;
            try
            {
                // Results from delegate BeginInvoke are AsyncResult objects, which give back the
                // delegate that was invoked.
                AsyncResult asyncResult = (AsyncResult)result;
                handler = (CompleteEventHandler)asyncResult.AsyncDelegate;
                handler.EndInvoke(asyncResult);
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("LatchAccessAlgorithm.CompleteCallback()", ex);
                if (handler == null || ex is SocketException)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "LatchAccessAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");
                    lock (this) m_CompleteEventsHashtable.Remove(handler);
                }
            }
        }
    }
}
