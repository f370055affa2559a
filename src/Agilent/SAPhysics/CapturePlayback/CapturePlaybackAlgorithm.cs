/*
 * Serves requests against the captures held by a CaptureManager. READ copies a channel's samples
 * from a stored capture through the receiver into a buffer, FIND looks captures up by id or name
 * or lists them all, and REMOVE deletes one by id. Execute dispatches on the operation; the
 * operation fills a shared set of result fields, which Execute then copies into a
 * CompleteEventArgs that it also stores as m_returnData. FireComplete has to follow Execute to
 * deliver that result to handlers registered with a Guid. READ reuses one array per data type, so
 * the same array object is handed out by every READ of that type.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Runtime.Remoting.Messaging;
using HADS;
using HADS.SigAcq;
using Agilent.ObtPhysics;
using Agilent.Physics.Logging;
using Agilent.Physics;
using Agilent.SAPhysics;
using Agilent.SAPhysics.DataMarshalling;
using System.Net.Sockets;

namespace Agilent.SAPhysics.CapturePlayback
{
    /// <summary>
    /// Combines the capture operations with the same Guid-filtered handler registry used for
    /// completion events, so one instance both does the work and notifies its listeners.
    /// </summary>
    public class CapturePlaybackAlgorithm : PhysicsBaseMeasurementAlgorithm, ICapturePlaybackEventsAlgorithm
    {
        /// <summary>
        /// Cap on the samples per READ into the internal buffers; VerifyInputParameters cuts longer
        /// double and float requests to this size, while client-buffer reads are not capped.
        /// </summary>
        private const long MAX_READ_LENGTH = ((long)(1024 * 8 * 16)); // 131072

        private CapturePlaybackParameters m_Inputs;
        private CompleteEventArgs m_Outputs;
        
        /// <summary>
        /// Allocated once with 262144 entries on the first double READ and reused afterwards;
        /// m_DataLength, not the array size, tells how many entries hold samples.
        /// </summary>
        private double[] m_DeepCaptureBufferDouble;
        /// <summary>
        /// Float counterpart of the double buffer, allocated on the first float READ and reused in
        /// the same way.
        /// </summary>
        private float[] m_DeepCaptureBufferFloat;

        /// <summary>
        /// Result fields set by the operation that ran and copied by Execute into m_Outputs; FIND
        /// and REMOVE set every one of them.
        /// </summary>
        private double[] m_Data;
        private float[] m_DataFloat;
        private DataFormatEnum m_DataFormat;
        private long m_DataLength;
        private List<Capture> m_CaptureList;
        private bool m_AdcOverRange;
        private bool m_SuccessfulOperation;

        /// <summary>
        /// Maps each registered CompleteEventHandler to its Guid; it stays null until the first
        /// add.
        /// </summary>
        private Hashtable m_CompleteEventsHashtable;


        /// <summary>
        /// captureManager is the store that every operation queries; the builder passes
        /// CaptureManager.Instance.
        /// </summary>
        public CapturePlaybackAlgorithm(PhysicsServer server, CaptureManager captureManager)
            : base(server)
        {
            m_CaptureManager = captureManager;
        }

        /// <summary>
        /// Lights the physics access LED only when the hardware manager offers LED control. If an
        /// operation throws, the catch logs it and the result fields are not copied, but the
        /// finally still attaches the error info and publishes m_Outputs as m_returnData.
        /// </summary>
        public override void Execute(IPhysicsParameters parameters)
        {
            if (HardwareFactory.Instance.HardwareManager.PimLedControl != null)
            {
                HardwareFactory.Instance.HardwareManager.PimLedControl.SetPhysicsAccessLed();
            }

            try
            {
                m_Inputs = parameters as CapturePlaybackParameters;
                m_Outputs = new CompleteEventArgs();

                switch (m_Inputs.Operation)
                {
                    case OperationEnum.READ:
                        ReadData();
                        break;

                    case OperationEnum.FIND:
                        FindCapture();
                        break;

                    case OperationEnum.REMOVE:
                        RemoveCapture();
                        break;
                }
                
                // Every result field is copied whichever operation ran; the unused ones carry the
                // null or zero values that operation set.
                m_Outputs.SetSuccessfulOperation(m_SuccessfulOperation);
                m_Outputs.SetData(m_Data);
                m_Outputs.SetDataFloat(m_DataFloat);
                m_Outputs.SetDataLength(m_DataLength);
                m_Outputs.SetDataFormat(m_DataFormat);
                m_Outputs.SetADCOverRange(m_AdcOverRange);
                m_Outputs.SetCapturesFound(m_CaptureList);

            }
            catch (Exception ex)
            {
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.TRACE_ERR_CRITICAL, null, ex);
            }
            finally
            {
                m_Outputs.setInformation(RetrieveErrorInfo());
                m_returnData = m_Outputs;
            }
        }

        public override void FireComplete()
        {
            FireComplete(this, m_Outputs);
        }

        /// <summary>
        /// Asks the server to abort the given parameters. A failure there is only traced, and
        /// FireAbort still runs in the finally for any non-null parameters.
        /// </summary>
        public override void Abort(IPhysicsParameters parameters)
        {
            try
            {
                m_server.AbortParameter(parameters);
            }

            catch (Exception ex)
            {
                PhysicsTrace.TraceException("CapturePlaybackAlgorithm.Abort()", ex);
            }
            finally
            {
                if (parameters != null)
                {
                    FireAbort(parameters);
                }
            }
        }

        /// <summary>
        /// Double and float formats read one channel of one capture into the internal buffer of
        /// that type. DataClient loops over every client buffer in the data marshalling object and
        /// reads straight into each one. The offset sent to the receiver is the requested offset
        /// plus the capture's stored offset for that channel, so a request offset of 100 on a
        /// channel stored at offset 4000 reads from 4100.
        /// </summary>
        private void ReadData()
        {
            Capture capture = null;
            object misp = null;
            object segment = null;

            HADS.SigAcq.CapturePlaybackSettings inputs = null;
            HADS.SigAcq.CapturePlaybackResults outputs = null;

            string errors = "";
            bool success = true;

            m_CaptureList = null;
            m_Data = null;
            m_DataFloat = null;
            m_DataLength = 0;
            // Defaults that the early failure exits leave in place: no data, zero length, double
            // format, no over-range.
            m_DataFormat = DataFormatEnum.DataDouble;
            m_AdcOverRange = false;

            switch (m_Inputs.DataFormat)
            {
                case DataFormatEnum.DataDouble:
                case DataFormatEnum.DataFloat:
                    capture = m_CaptureManager.FindCapture(m_Inputs.CaptureID);

                    // A missing capture ends READ with failure and the defaults above.
                    if (capture == null)
                    {
                        ErrorUtil.InsertAndTraceError(this, ReportEnumType.TRACE_ERR_WARNING, null, "Specified capture was not found");
                        success = false;
                        m_SuccessfulOperation = success;

                        return;
                    }

                    // Settings and segment are looked up by the same id and passed to the receiver
                    // along with the capture.
                    misp = m_CaptureManager.FindCaptureSettings(m_Inputs.CaptureID);
                    segment = m_CaptureManager.FindCaptureSegment(m_Inputs.CaptureID);


                    // Verify input parameters
                    if (VerifyInputParameters(capture, ref errors) == false)
                    {
                        ErrorUtil.InsertAndTraceError(this, ReportEnumType.TRACE_ERR_WARNING, null, "Invalid input parameter(s) sent: " + errors);
                        success = false;
                        m_SuccessfulOperation = success;
                        return;
                    }

                    if (m_Inputs.DataFormat == DataFormatEnum.DataDouble)
                    {
                        if (m_DeepCaptureBufferDouble == null)
                        {
                            // 262144 is twice MAX_READ_LENGTH, so any length that passed
                            // verification fits.
                            m_DeepCaptureBufferDouble = new double[262144];
                        }

                        inputs = new HADS.SigAcq.CapturePlaybackSettings(m_Inputs.Channel,
                                                                         m_Inputs.Offset + (long)(capture.Offset[m_Inputs.Channel]),
                                                                         m_Inputs.Length,
                                                                         capture.DataSource,
                                                                         capture.GainCompensation[m_Inputs.Channel],
                                                                         m_DeepCaptureBufferDouble,
                                                                         misp,
                                                                         m_currentAbortHandler,
                                                                         DSPSignal.DataType.DOUBLE);

                        outputs = new HADS.SigAcq.CapturePlaybackResults();

                        // The receiver fills the buffer named in the settings, and outputs
                        // receives the number of samples read and the over-range flag.
                        m_Receiver.ReadCaptureData(inputs, outputs, segment);

                        m_SuccessfulOperation = success;

                        m_Data = m_DeepCaptureBufferDouble;
                        m_DataFloat = null;

                        // The length reported is the count the receiver read, not the buffer size.
                        m_DataLength = outputs.SamplesRead;
                        m_DataFormat = DataFormatEnum.DataDouble;
                        m_AdcOverRange = outputs.OverRange;

                        m_CaptureList = new List<Capture>();
                        m_CaptureList.Add(capture);
                    }
                    else
                    {
                        if (m_DeepCaptureBufferFloat == null)
                        {
                            m_DeepCaptureBufferFloat = new float[262144];
                        }

                        inputs = new HADS.SigAcq.CapturePlaybackSettings(m_Inputs.Channel,
                                                                         m_Inputs.Offset + (long)(capture.Offset[m_Inputs.Channel]),
                                                                         m_Inputs.Length,
                                                                         capture.DataSource,
                                                                         capture.GainCompensation[m_Inputs.Channel],
                                                                         m_DeepCaptureBufferFloat,
                                                                         misp,
                                                                         m_currentAbortHandler,
                                                                         DSPSignal.DataType.FLOAT);

                        outputs = new HADS.SigAcq.CapturePlaybackResults();

                        m_Receiver.ReadCaptureData(inputs, outputs, segment);

                        m_SuccessfulOperation = success;

                        m_Data = null;
                        m_DataFloat = m_DeepCaptureBufferFloat;

                        m_DataLength = outputs.SamplesRead;
                        m_DataFormat = DataFormatEnum.DataFloat;
                        m_AdcOverRange = outputs.OverRange;

                        m_CaptureList = new List<Capture>();
                        m_CaptureList.Add(capture);
                    }
                    break;
                // Each client buffer overwrites Offset, Length, Channel and CaptureID in m_Inputs
                // before verification, so after the loop those inputs hold the last buffer's
                // values. A failing buffer is skipped and later buffers are still read, but once
                // one fails the local success stays false for the rest of the loop. The result
                // fields describe only the last buffer read, and m_Data and m_DataFloat are null
                // because the samples went into the client buffers.
                case DataFormatEnum.DataClient:
                    for (int i = 0; i < m_Inputs.DataMarshallingObject.ClientBuffers.Count; i++)
                    {
                        ClientSideBuffer ClientBuffer = m_Inputs.DataMarshallingObject.GetBuffer(i);
                        Object TargetBuffer = ClientBuffer.ClientBuffer;

                        m_Inputs.Offset = ClientBuffer.DataOffset;
                        m_Inputs.Length = ClientBuffer.DataLength;
                        m_Inputs.Channel = ClientBuffer.Channel;
                        m_Inputs.CaptureID = ClientBuffer.CaptureID;


                        capture = m_CaptureManager.FindCapture(m_Inputs.CaptureID);

                        if (capture == null)
                        {
                            ErrorUtil.InsertAndTraceError(this, ReportEnumType.TRACE_ERR_WARNING, null, "Specified capture was not found");
                            success = false;
                            m_SuccessfulOperation = success;
                            continue;
                        }
                        misp = m_CaptureManager.FindCaptureSettings(m_Inputs.CaptureID);
                        segment = m_CaptureManager.FindCaptureSegment(m_Inputs.CaptureID);


                        // Verify input parameters
                        if (VerifyInputParameters(capture, ref errors) == false)
                        {
                            ErrorUtil.InsertAndTraceError(this, ReportEnumType.TRACE_ERR_WARNING, null, "Invalid input parameter(s) sent: " + errors);
                            success = false;
                            m_SuccessfulOperation = success;
                            continue;
                        }

                        // The element type follows the client's array: a double[] is read as
                        // doubles and anything else as floats.
                        Agilent.SAPhysics.DSPSignal.DataType DataType = (TargetBuffer is double[]) ? DSPSignal.DataType.DOUBLE : DSPSignal.DataType.FLOAT;

                        inputs = new HADS.SigAcq.CapturePlaybackSettings(m_Inputs.Channel,
                                                                         m_Inputs.Offset + (long)(capture.Offset[m_Inputs.Channel]),
                                                                         m_Inputs.Length,
                                                                         capture.DataSource,
                                                                         capture.GainCompensation[m_Inputs.Channel],
                                                                         TargetBuffer,
                                                                         misp,
                                                                         m_currentAbortHandler,
                                                                         DataType);

                        outputs = new HADS.SigAcq.CapturePlaybackResults();

                        m_Receiver.ReadCaptureData(inputs, outputs, segment);
                        
                        m_SuccessfulOperation = success;

                        m_Data = null;
                        m_DataFloat = null;

                        m_DataLength = outputs.SamplesRead;
                        m_DataFormat = DataFormatEnum.DataClient;
                        m_AdcOverRange = outputs.OverRange;

                        m_CaptureList = new List<Capture>();
                        m_CaptureList.Add(capture);
                    }

                    break;
            }
        }

        /// <summary>
        /// With an empty id and an empty name every capture is returned. Otherwise the id is tried
        /// first and the name only if no capture has that id. Success means a non-empty list; a
        /// null or empty list is logged as a warning and returned as it is.
        /// </summary>
        private void FindCapture()
        {
            List<Capture> captures = null;
            bool success = false;
            
            if ((m_Inputs.CaptureID == Guid.Empty) && (m_Inputs.CaptureName == ""))
            {
                captures = m_CaptureManager.FindCapture();
            }
            else
            {
                Capture tempCapture = m_CaptureManager.FindCapture(m_Inputs.CaptureID);

                if (tempCapture == null)
                {
                    captures = m_CaptureManager.FindCapture(m_Inputs.CaptureName);
                }
                else
                {
                    captures = new List<Capture>();
                    captures.Add(tempCapture);
                }
            }

            if ((captures != null) && (captures.Count > 0))
            {
                success = true;
            }
            else
            {
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.TRACE_ERR_WARNING, null, "Specified capture(s) were not found");
            }

            m_CaptureList = captures;
            m_SuccessfulOperation = success;
            m_Data = null;
            m_DataFloat = null;
            m_DataLength = 0;
            m_DataFormat = DataFormatEnum.DataDouble;
            m_AdcOverRange = false;
        }

        /// <summary>
        /// Removes by id only. The capture found is returned in a one-entry list so the caller can
        /// see what was removed; the data fields are reset as in FIND.
        /// </summary>
        private void RemoveCapture()
        {
            List<Capture> captures = null;
            bool success = false;

            Capture capture = m_CaptureManager.FindCapture(m_Inputs.CaptureID);

            if (capture != null)
            {
                success = true;
                captures = new List<Capture>();
                captures.Add(capture);
                m_CaptureManager.RemoveCapture(capture.CaptureID);
            }
            else
            {
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.TRACE_ERR_WARNING, null, "Specified capture could not be removed");
            }

            m_CaptureList = captures;
            m_SuccessfulOperation = success;
            m_Data = null;
            m_DataFloat = null;
            m_DataLength = 0;
            m_DataFormat = DataFormatEnum.DataDouble;
            m_AdcOverRange = false;
        }

        /// <summary>
        /// Checks run only for READ and stop at the first failure, writing one message into
        /// parameterErrors; any other operation passes. Offset and length are each checked against
        /// the channel's acquisition points, and then their sum is checked. For example, with 1000
        /// points, offset 600 and length 300 pass, but offset 600 and length 500 fail on the sum.
        /// </summary>
        private bool VerifyInputParameters(Capture capture, ref string parameterErrors)
        {
            switch (m_Inputs.Operation)
            {
                case OperationEnum.READ:
                    // If sent, make sure Resource Handle matches what we have in the capture
                    if (m_Inputs.ResourceHandle != capture.ResourceHandle)
                    {
                        parameterErrors = "Resource handle does not match what is stored in capture\n";
                        return false;
                    }

                    // Make sure channel is not out of range or invalid
                    int maxChan = capture.EnabledChannels.Length - 1;
                    if ((m_Inputs.Channel < 0) || (m_Inputs.Channel > maxChan))
                    {
                        parameterErrors = "Requested channel number is out of range\n";
                        return false;
                    }

                    // A channel in range may still be disabled in this capture, and then it has no
                    // samples to read.
                    if (capture.EnabledChannels[m_Inputs.Channel] == false)
                    {
                        parameterErrors = "Requested channel has no data\n";
                        return false;
                    }

                    // Make sure offset is not out of range or invalid
                    long maxOffset = capture.AcquisitionPoints[m_Inputs.Channel];
                    if ((m_Inputs.Offset < 0) || (m_Inputs.Offset > maxOffset))
                    {
                        parameterErrors = "Requested offset is outside the bounds of the capture\n";
                        return false;
                    }

                    // Make sure length is not out of range or invalid
                    long maxLength = capture.AcquisitionPoints[m_Inputs.Channel];
                    if ((m_Inputs.Length < 0) || (m_Inputs.Length > maxLength))
                    {
                        parameterErrors = "Requested length is outside the bounds of the capture\n";
                        return false;
                    }

                    // Make sure offset + length is within the bounds of the capture
                    long maxOffsetPlusLength = capture.AcquisitionPoints[m_Inputs.Channel];
                    if (((m_Inputs.Offset + m_Inputs.Length) < 0) || ((m_Inputs.Offset + m_Inputs.Length) > maxOffsetPlusLength))
                    {
                        parameterErrors = "Requested (offset + length) is outside the bounds of the capture";
                        return false;
                    }

                    // Maximum operating length is 131,072 per channel; truncate the length parameter and let it go
                    if (m_Inputs.Length > MAX_READ_LENGTH && m_Inputs.DataFormat != DataFormatEnum.DataClient)
                    {
                        insertWarning(ReportEnumType.TRACE_ERR_WARNING, "CapturePlaybackAlgorithm.VerifyInputParameters() - Length parameter exceeds maximum allowed read length of 131072. Truncating length to 131072");
                        PhysicsTrace.Trace(TraceEventType.Error, "CapturePlaybackAlgorithm.VerifyInputParameters() Truncating length to 131072");
                        // This changes m_Inputs itself, so ReadData passes the shorter length to
                        // the receiver. DataClient reads skip the cap and read their full length.
                        m_Inputs.Length = MAX_READ_LENGTH;                        
                    }

                    break;
            }

            return true;
        }


        /// <summary>
        /// Adding a handler that is already registered keeps its first Guid. Beyond 200 handlers
        /// each add traces a critical warning but still succeeds.
        /// </summary>
        public void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid)
        {
            
            Monitor.Enter(this);

            if (m_CompleteEventsHashtable == null)
            {
                m_CompleteEventsHashtable = new System.Collections.Hashtable();
            }

            if (m_CompleteEventsHashtable.ContainsKey(handler) == false)
            {
                m_CompleteEventsHashtable.Add(handler, guid);

                if (m_CompleteEventsHashtable.Count > 200) // use some higher value if there are concerns
                    PhysicsTrace.Trace(TraceEventType.Critical, "CapturePlaybackAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
            }

            Monitor.Exit(this);

        }

        /// <summary>
        /// guid is ignored: removal is keyed by the handler only, and an unknown handler is a
        /// no-op.
        /// </summary>
        public void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid)
        {
            
            Monitor.Enter(this);

            if (m_CompleteEventsHashtable != null)
            {
                m_CompleteEventsHashtable.Remove(handler);
            }

            Monitor.Exit(this);
        }
        
        /// <summary>
        /// Handlers are called from a copied list of keys, so that a removal made during a call
        /// cannot break the enumeration. With no table yet, nothing is fired.
        /// </summary>
        public void FireComplete(object sender, object args)
        {
            if (m_CompleteEventsHashtable == null)
            {
                return;
            }

            Monitor.Enter(this);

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
                CompleteEventHandler handler = null;

                try
                {
                    handler = ((CompleteEventHandler)e.Current);

                    // When filtering is on, a handler is called only if its stored Guid matches
                    // the Guid of the parameters from the last Execute.
                    Guid sendersGuid = (Guid)m_CompleteEventsHashtable[handler];

                    // only invoke handler if EventFilterLevel == none or sender has matching Guid
                    if (EventFilterLevel == EventFilterLevel.none || sendersGuid == m_Inputs.Guid)
                    {
                        // Remoting proxies are invoked asynchronously with CompleteCallback, while
                        // in-process handlers run synchronously before the next handler.
                        if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(handler.Target))
                            handler.BeginInvoke(this, args, CompleteCallback, null);
                        else
                            handler.Invoke(this, args);
                    }

                }

                catch (Exception ex)
                {
                    PhysicsTrace.TraceException("CapturePlaybackAlgorithm.FireComplete()", ex);

                    // Only a socket error drops the handler as a disconnected client; other
                    // exceptions are traced, and that handler is called again on the next fire.
                    if ((handler == null) || (ex is SocketException))
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "CapturePlaybackAlgorithm.FireComplete() - Client disconnected, removing from hashtable");
                        m_CompleteEventsHashtable.Remove(handler);
                    }

                }
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Completes an asynchronous handler call. EndInvoke surfaces any exception from the remote
        /// side, and a socket error removes the handler while holding the instance lock.
        /// </summary>
        public void CompleteCallback(IAsyncResult result)
        {
            CompleteEventHandler handler = null;

            try
            {
                AsyncResult oResult = (AsyncResult)result;
                handler = (CompleteEventHandler)oResult.AsyncDelegate;
                handler.EndInvoke(oResult);
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("CapturePlaybackAlgorithm.CompleteCallback()", ex);

                if ((handler == null) || (ex is SocketException))
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "CapturePlaybackAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");
                    lock (this) m_CompleteEventsHashtable.Remove(handler);
                }
            }
        }
   }
}
