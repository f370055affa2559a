/*
 * Runs ARB memory requests against the hardware signal source. Execute validates the request,
 * dispatches its Operation to Initiate, Load, Delete or DeleteAll, and copies that run's
 * SigGenBaseResult into the CompleteEventArgs that FireComplete later sends to registered
 * handlers. Each Execute replaces m_Inputs, m_Outputs and m_Result, so FireComplete reports only
 * the latest run and filters handlers by that run's Guid. Validation failures and caught
 * exceptions are logged through ErrorUtil and reach the outputs as the error flag plus the
 * retrieved error information. Complete-event handlers live in a hashtable guarded by the monitor
 * on this instance.
 */
using Agilent.ObtPhysics;
using Agilent.Physics;
using Agilent.Physics.Logging;
using Agilent.SAPhysics;
using HADS;
using HADS.SigGen;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Agilent.SAPhysics.ResourceLock;

namespace Agilent.SAPhysics.CRFSArbMemoryConfigure
{
	public class CRFSArbMemoryConfigureAlgorithm : PhysicsAlgorithm, ICRFSArbMemoryConfigureEventsAlgorithm
	{
        /// <summary>
        /// Smallest NumberOfSamples accepted when initiating IQ or Q data: 500 passes and 499 is
        /// rejected. Sequence data is not checked against it.
        /// </summary>
        const uint MIN_ARB_SAMPLES = 500;
        /// <summary>
        /// Fetched once, in the constructor. If the hardware manager returns null, construction
        /// still succeeds and every request then fails in Validate.
        /// </summary>
        private IPimSource m_Source;
        /// <summary>
        /// Consulted in Validate to check that the Source resource is available for the request's
        /// ResourceHandle before any hardware call.
        /// </summary>
        private ResourceManager m_ResourceManager;
        /// <summary>
        /// Set from the parameters at the start of each Execute. FireComplete also reads it for
        /// Guid filtering, so it must come from the run being reported.
        /// </summary>
        private CRFSArbMemoryConfigureParameters m_Inputs;
        /// <summary>
        /// Null until the first Execute, so calling FireComplete before then passes null as the
        /// event args.
        /// </summary>
        private CompleteEventArgs m_Outputs;
        /// <summary>
        /// Working result that the operation methods fill in. Execute's finally block copies its
        /// fields into m_Outputs, so a partial result is still reported after a failure.
        /// </summary>
        private SigGenBaseResult m_Result;
        
		/// <summary>
		/// Takes the resource manager from the builder but gets the source itself from the
		/// HardwareFactory singleton.
		/// </summary>
		public CRFSArbMemoryConfigureAlgorithm(PhysicsServer server, ResourceManager resourceManager) : base(server)
        {
            m_ResourceManager = resourceManager;            
            m_Source = HardwareFactory.Instance.HardwareManager.GetSource();            
		}

        public override void Execute(IPhysicsParameters parameters)
        {
            // The LED step is optional; without PimLedControl, Execute goes on normally.
            if (HardwareFactory.Instance.HardwareManager.PimLedControl != null)
            {
                HardwareFactory.Instance.HardwareManager.PimLedControl.SetPhysicsAccessLed();
            }
            try
            {
                m_Inputs = parameters as CRFSArbMemoryConfigureParameters;
                m_Outputs = new CompleteEventArgs();
                m_Result = new SigGenBaseResult();
                // A failed validation returns at once, but the finally block still runs. The error
                // flag and logged messages therefore reach the outputs, while the byte counts keep
                // whatever a new SigGenBaseResult holds.
                if(!Validate())
                {
                    m_Result.Error = true;
                    return;
                }
                // An Operation outside these four cases matches no branch, sets no error and
                // leaves the result as constructed.
                switch (m_Inputs.Operation)
                {
                    case Operation.Initiate:
                        if(!Initiate())
                        {
                            m_Result.Error = true;
                        }
                        break;

                    case Operation.Load:
                        if (!Load())
                        {
                            m_Result.Error = true;
                        }
                        break;

                    case Operation.Delete:
                        if (!Delete())
                        {
                            m_Result.Error = true;
                        }
                        break;

                    case Operation.DeleteAll:
                        if (!DeleteAll())
                        {
                            m_Result.Error = true;
                        }
                        break;                    
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by a hardware call inside an operation,
                // marks the run as failed and is logged as a runtime error.
                m_Result.Error = true;
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.Runtime, null, ex);     
            }
            finally
            {                
                // Copying in finally means success, validation failure and exceptions all publish
                // the same fields. DeletedIDs is set only by Delete and DeleteAll.
                m_Outputs.SetBytesWrittenToArbMemory(m_Result.BytesWrittenToArbMemory);
                m_Outputs.SetFreeBytesInArbMemory(m_Result.FreeBytesInArbMemory);
                m_Outputs.SetDeletedIDs(m_Result.DeletedIDs);
                m_Outputs.SetCurrentMemoryContent(m_Result.CurrentMemoryContent);
                m_Outputs.SetError(m_Result.Error);                
                m_Outputs.setInformation(RetrieveErrorInfo());
                m_returnData = m_Outputs;
                // The trace text is built only when the Information level is enabled. Both byte
                // counts print in hexadecimal, so 4000 bytes appears as FA0.
                if (PhysicsTrace.TraceLevel.HasFlag(SourceLevels.Information))
                {
                    PhysicsTrace.Trace(TraceEventType.Information, string.Format("CRFSArbMemoryConfigure [{0}]:  Free Bytes: {1:X}, Bytes Written: {2:X}", 
                                                                                        m_Inputs.Operation,
                                                                                        m_Result.FreeBytesInArbMemory,
                                                                                        m_Result.BytesWrittenToArbMemory));
                }
            }
        }

        /// <summary>
        /// Asks the server to abort the request and traces any failure instead of throwing. The
        /// abort event still fires afterwards, even if the server call failed, provided parameters
        /// is not null.
        /// </summary>
        public override void Abort(IPhysicsParameters parameters)
        {
            try
            {
                m_server.AbortParameter(parameters);
            }
            catch (System.Exception e)
            {
                PhysicsTrace.TraceException("CRFSArbMemoryConfigureAlgorithm.Abort()", e);
            }
            finally
            {
                if (parameters != null)
                {
                    base.FireAbort(parameters);
                }
            }
        }

        /// <summary>
        /// Sends the outputs of the latest Execute to every handler that passes the filter in
        /// FireComplete(object, object).
        /// </summary>
        public override void FireComplete()
        {
            FireComplete(this, m_Outputs);
        }

        /// <summary>
        /// Must return a list of Ints that identify the sets of equipment this algorithm will use
        /// </summary>
        public override IList<int> GetQueueIdSet()
        {            
            // This physics is interested only in the receiver
            return new int[] { (int)PhysicsInstruments.Receiver };
        }

        public override int GetQueueID(IPhysicsParameters parameters)
        {
            //  This physics is interested only in the receiver
            return (int)PhysicsInstruments.Receiver;
        }

        /// <summary>
        /// Asks the source to reserve ARB space for the waveform described by m_Inputs, treating a
        /// false return as lack of memory. Free bytes and the memory content listing are refreshed
        /// whether or not it succeeded.
        /// </summary>
        private bool Initiate()
        {
            bool success = m_Source.InitiateArbWaveform(m_Inputs);
            //check if arb waveform did not get initiated due to space issue.
            if (!success)
            {
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.Hal, null, "Not enough ARB memory available to store the ARB waveform");
            }
            m_Result.FreeBytesInArbMemory = m_Source.GetFreeBytesInArbMemory();
            m_Result.CurrentMemoryContent = m_Source.ViewCurrentMemoryContent();

            return success;
        }

        /// <summary>
        /// Writes waveform data into the ARB entry named by m_Inputs.ID, which validation has
        /// already confirmed exists. A LoadArb exception is caught here so that memory status is
        /// still reported; success then becomes false.
        /// </summary>
        private bool Load()
        {
            bool success = true;
            ulong wfmSamples = 0;
            try
            {
                wfmSamples = m_Source.LoadArb(m_Inputs);
            }
            catch (Exception e)
            {
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.Runtime, null, "Error loading " + m_Inputs.ID + ": " + e.Message);
                success = false;
            }
            // Counts four bytes per sample, matching the WaveformData length check in validation:
            // 1000 samples gives 1000 * 2 * 2 = 4000 bytes. After a caught exception wfmSamples is
            // still 0, so 0 bytes are reported.
            m_Result.BytesWrittenToArbMemory = wfmSamples * 2 * 2;
            m_Result.FreeBytesInArbMemory = m_Source.GetFreeBytesInArbMemory();
            m_Result.CurrentMemoryContent = m_Source.ViewCurrentMemoryContent();

            return success;
        }
        /// <summary>
        /// Always returns true. If DeleteArb reports that nothing was removed, DeletedIDs stays
        /// null rather than becoming an empty array, and memory status is still refreshed.
        /// </summary>
        private bool Delete()
        {
            bool success = true;
            string[] deletedIDs = null;
            if (m_Source.DeleteArb(m_Inputs.ID))
            {
                deletedIDs = new string[] { m_Inputs.ID };
            }
            m_Result.FreeBytesInArbMemory = m_Source.GetFreeBytesInArbMemory();
            m_Result.CurrentMemoryContent = m_Source.ViewCurrentMemoryContent();
            m_Result.DeletedIDs = deletedIDs;
            return success;
        }

        /// <summary>
        /// Removes every ARB entry and reports their IDs. It returns true whenever it completes; if
        /// a hardware call throws, Execute's catch sets the error instead.
        /// </summary>
        private bool DeleteAll()
        {
            bool success = true;
            string[] deletedIDs = null;
            deletedIDs = m_Source.DeleteAllArb().ToArray();
            m_Result.FreeBytesInArbMemory = m_Source.GetFreeBytesInArbMemory();
            m_Result.CurrentMemoryContent = m_Source.ViewCurrentMemoryContent();
            m_Result.DeletedIDs = deletedIDs;
            return success;
        }

        /// <summary>
        /// Checks run in order: hardware present, resource available, then operation-specific
        /// parameters. The first two stop at the first failure. DeleteAll has no parameter check
        /// and passes once the source is present and available.
        /// </summary>
        private bool Validate()
        {
            if (m_Source == null)
            {
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.SpecificationsNotMet, null, "Required hardware is unavailable");
                return false;
            }
            if (!m_ResourceManager.IsResourceAvailable(ResourcesToAcquireEnum.Source, m_Inputs.ResourceHandle))
            {
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.ResourcesNotAvailable, null, "Required resource(s) are currently locked");
                return false;
            }
            bool status = true; 
            switch (m_Inputs.Operation)
            {
                case Operation.Initiate:
                    status = ValidateInputParametersForInitiateOperation();
                    break;
                case Operation.Load:
                    status = ValidateInputParametersForLoadOperation();
                    break;
                case Operation.Delete:
                    status = ValidateInputParametersForDeleteOperation();
                    break;
                default:
                    break;
            }
            return status;
        }

        /// <summary>
        /// Each check runs even after an earlier one fails, so one request can log several
        /// ParameterMissing errors. A null ID throws at Equals, which Execute's catch reports as a
        /// runtime failure.
        /// </summary>
        private bool ValidateInputParametersForInitiateOperation()
        {
            bool status = true;
          
            if (m_Inputs.ID.Equals(""))
            {
                status = false;
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.ParameterMissing, null, "ID parameter cannot be an empty string");             
            }
            // Only IQ and Q data have the minimum length rule, so 500 samples passes and 499
            // fails; other data types skip it.
            if (m_Inputs.DataType == DataType.IQ || m_Inputs.DataType == DataType.Q)
            {
                if (m_Inputs.NumberOfSamples < MIN_ARB_SAMPLES)
                {
                    status = false;
                    ErrorUtil.InsertAndTraceError(this, ReportEnumType.ParameterMissing, null, "NumberOfSamples parameter must be greater than minimum supported ARB file length (" + MIN_ARB_SAMPLES + " samples)");                    
                }
            }
            // Sequence requests must carry at least one sequence entry; both null and a zero Count
            // are rejected.
            if (m_Inputs.DataType == DataType.Sequence)
            {
                if (m_Inputs.SequenceData == null || m_Inputs.SequenceData.Count == 0)
                {
                    status = false;
                    ErrorUtil.InsertAndTraceError(this, ReportEnumType.ParameterMissing, null, "SequenceData parameter is either NULL or empty");                    
                }           
            }
            return status;
        }

        /// <summary>
        /// Requires an existing ARB entry, a positive sample count and enough raw data for that
        /// count. All three checks run, and each logs its own error.
        /// </summary>
        private bool ValidateInputParametersForLoadOperation()
        {
            bool status = true;

            if (!m_Source.ContainsArb(m_Inputs.ID))
            {
                status = false;
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.ParameterMissing, null, "ID parameter is not associated with an existing ARB waveform or ARB sequence");                
            }
            if (m_Inputs.NumberOfSamples <= 0)
            {
                status = false;
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.ParameterMissing, null, "NumberOfSamples parameter must be greater than zero");                
            }
            // WaveformData must hold at least four bytes per sample: for 1000 samples, 4000
            // entries or more pass and 3999 fail. Extra data is not rejected here.
            if (m_Inputs.WaveformData == null || 
                m_Inputs.WaveformData.Length < (int)(m_Inputs.NumberOfSamples * 4))
            {
                status = false;
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.ParameterMissing, null, "WaveformData parameter is either NULL or less than the specified number of samples");
            }
            return status;
        }

        /// <summary>
        /// Only checks that the ID exists, so deleting an unknown ID fails validation instead of
        /// reaching DeleteArb.
        /// </summary>
        private bool ValidateInputParametersForDeleteOperation()
        {
            bool status = true;

            if (!m_Source.ContainsArb(m_Inputs.ID))
            {
                status = false;
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.ParameterMissing, null, "ID parameter is not associated with an existing ARB waveform or ARB sequence");
            }            
            return status;
        }

        #region CompleteEvents
        /// <summary>
        /// Implementing the ICRFSArbMemoryConfigureEventsAlgorithm interface
        /// </summary>
        private Hashtable m_CompleteEventsHashtable;

        /// <summary>
        /// Keys are handler delegates and values are the client Guids that FireComplete filters on.
        /// The table is created on first registration. A handler already present is ignored and
        /// keeps its original Guid. Past 200 entries a critical trace is written, but the handler
        /// is still added.
        /// </summary>
        public void AddCompleteEventHandler(CompleteEventHandler handler, System.Guid guid)
        { 
            Monitor.Enter(this);
            
            if (this.m_CompleteEventsHashtable == null)
            {
                m_CompleteEventsHashtable = new Hashtable();
            }
            if (!m_CompleteEventsHashtable.ContainsKey(handler))
            {
                m_CompleteEventsHashtable.Add(handler, guid);
                if (m_CompleteEventsHashtable.Count > 200)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "CRFSArbMemoryConfigureAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
                }
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Removes by handler alone; the guid argument is not used. Removing an unknown handler, or
        /// removing before any registration, does nothing.
        /// </summary>
        public void RemoveCompleteEventHandler(CompleteEventHandler handler, System.Guid guid)
        {
            Monitor.Enter(this);
            if (m_CompleteEventsHashtable != null)
            {
                m_CompleteEventsHashtable.Remove(handler);
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Copies the keys into a separate list first, so handlers can be removed from the table
        /// inside the loop without invalidating the enumerator. The monitor held across the loop is
        /// the same one that Add, Remove and CompleteCallback's lock take.
        /// </summary>
        public void FireComplete(object sender, object args)
        {
            if (null == m_CompleteEventsHashtable)
            {
                return;
            }
            Monitor.Enter(this);
            IEnumerator eventEnumerator = m_CompleteEventsHashtable.Keys.GetEnumerator();
            ArrayList removeList = new ArrayList();
            while (eventEnumerator.MoveNext())
            {
                removeList.Add(eventEnumerator.Current);
            }
            eventEnumerator = removeList.GetEnumerator();
            while (eventEnumerator.MoveNext())
            {
                CompleteEventHandler dlg = null;
                try
                {
                    dlg = (CompleteEventHandler)eventEnumerator.Current;
                    Guid registeredGuid = (Guid)m_CompleteEventsHashtable[dlg];

                    // With host-level filtering every handler is notified, and the Guid is not
                    // read. Otherwise only handlers registered with the latest request's Guid are
                    // notified.
                    if ((EventFilterLevel == EventFilterLevel.HostLevel) || registeredGuid == m_Inputs.Guid) //test for host level filter first for speed of operation
                    {
                        // Handlers behind a remoting proxy are called asynchronously, so a slow
                        // client does not hold up this loop. Local handlers run synchronously on
                        // this thread while the monitor is held.
                        if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(dlg.Target))
                        {
                            dlg.BeginInvoke(this, args, new AsyncCallback(CompleteCallback), null);
                        }
                        else
                        {
                            dlg.Invoke(this, args);
                        }
                    }
                }
                catch (Exception e)
                {
                    PhysicsTrace.TraceException("CRFSArbMemoryConfigureAlgorithm.FireComplete()", e);
                    // A handler is dropped after a socket failure; other exceptions leave it
                    // registered for the next event.
                    if (null == dlg || e is System.Net.Sockets.SocketException)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "CRFSArbMemoryConfigureAlgorithm.FireComplete() - Client disconnected, removing from hashtable");
                        m_CompleteEventsHashtable.Remove(dlg);
                    }
                }
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Completes an asynchronous remote call started in FireComplete. EndInvoke rethrows any
        /// exception raised by the remote handler or the transport, so a socket failure here
        /// unregisters that client.
        /// </summary>
        public void CompleteCallback(IAsyncResult result)
        {
            CompleteEventHandler dlg = null;
            try
            {
                System.Runtime.Remoting.Messaging.AsyncResult ar = (System.Runtime.Remoting.Messaging.AsyncResult)result;
                dlg = (CompleteEventHandler)ar.AsyncDelegate;
                dlg.EndInvoke(ar);
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("CRFSArbMemoryConfigureAlgorithm.CompleteCallback()", ex);
                if (null == dlg || ex is System.Net.Sockets.SocketException)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "CRFSArbMemoryConfigureAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");
                    // lock(this) takes the same monitor as Monitor.Enter(this) elsewhere, so this
                    // removal cannot overlap a FireComplete loop running on another thread.
                    lock (this)
                    {
                        m_CompleteEventsHashtable.Remove(dlg);
                    }
                }
            }
        }
        #endregion

	}
}
