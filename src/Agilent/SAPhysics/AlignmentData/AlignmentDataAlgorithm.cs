/*
 * Handles calibration-file requests for the PowerAmp family. Execute picks a hardware module by
 * the numeric range the file number falls in, rebases the number for some ranges, and runs the
 * requested set, get, clear, write or read through IPimDiagAccess, recording failures with
 * ErrorUtil instead of throwing. Results and collected error info go into a CompleteEventArgs,
 * which FireComplete later delivers to registered completion handlers. Handlers are kept in a
 * hashtable keyed by delegate, with the client Guid as value, and delivery can be limited to the
 * client whose Guid came with the last parameters. Remote handlers are called asynchronously and
 * dropped when a socket failure shows the client is gone.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Text.RegularExpressions;
using Agilent.Physics;
using Agilent.Physics.Logging;

using Agilent.SAPhysics;

using Agilent.ObtPhysics;


namespace Agilent.SAPhysics.AlignmentData
{
    public class AlignmentDataAlgorithm : PhysicsAlgorithm, IAlignmentDataEventsAlgorithm
    {

        #region Private Variables
        /// <summary>
        /// Kept after Execute returns because FireComplete reads its Guid to decide which handlers
        /// receive the result.
        /// </summary>
        private AlignmentDataParameters m_Inputs;
        /// <summary>
        /// Replaced on every Execute; FireComplete sends whichever instance the last Execute built,
        /// so calling FireComplete before any Execute passes null.
        /// </summary>
        private CompleteEventArgs m_Outputs;

        #region File constants
        /// <summary>
        /// File numbers are routed by these inclusive ranges, which do not overlap: 5500–5999 Mpa,
        /// 6000–6990 receiver, 6991–6999 frequency reference, 7000–7999 source.
        /// </summary>
        public const int ReceiverCalFileNumberOffset_Min = 6000;
        public const int ReceiverCalFileNumberOffset_Max = 6990;

        public const int FreqRefCalFileNumberOffset_Min = 6991;
        public const int FreqRefCalFileNumberOffset_Max = 6999;

        public const int SourceCalFileNumberOffset_Min = 7000;
        public const int SourceCalFileNumberOffset_Max = 7999;

        public const int MpaCalFileNumberOffset_Min = 5500;
        public const int MpaCalFileNumberOffset_Max = 5999;
        #endregion

        /// <summary>
        /// Maps each registered CompleteEventHandler delegate to the Guid of the client that
        /// registered it; created lazily on first registration and modified only under lock(this).
        /// </summary>
        private Hashtable m_CompleteEventsHashtable;
        #endregion 



        public AlignmentDataAlgorithm(PhysicsServer server) :
            base(server)
        {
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
                // If parameters is not an AlignmentDataParameters, the as-cast gives null and the
                // first property read throws, which the outer catch records as an implementation
                // error.
                m_Inputs = parameters as AlignmentDataParameters;
                // The default output of 0.0 stays in place on every path that does not read a
                // value.
                m_Outputs = new CompleteEventArgs();
                //---------------------------
                m_Outputs.SetOutputData(0.0);

                CommandType cmd = m_Inputs.Command;
                ProductFamilyMember family = m_Inputs.FamilyMember;
                int index = m_Inputs.Index;
                int calNo = m_Inputs.FileNumber;
                string indexExp = m_Inputs.IndexExpression;

                // Only the PowerAmp family is handled; for any other family nothing runs and the
                // output stays 0.0, with just the error info attached in finally.
                if (family == ProductFamilyMember.PowerAmp)
                {
                    IPimDiagAccess accessModule = null;

                    // Mpa file numbers are passed on unchanged, e.g. 5600 stays 5600.
                    if (calNo >= MpaCalFileNumberOffset_Min && calNo <= MpaCalFileNumberOffset_Max)
                    {
                        accessModule = HADS.HardwareFactory.Instance.HardwareManager.Mpa as IPimDiagAccess;
                    }
                    else if (calNo >= ReceiverCalFileNumberOffset_Min && calNo <= ReceiverCalFileNumberOffset_Max)
                    {
                        accessModule = HADS.HardwareFactory.Instance.HardwareManager.GetReceiver() as IPimDiagAccess;
                        // Rebases to a number within the module, e.g. 6012 becomes 12.
                        calNo -= ReceiverCalFileNumberOffset_Min;
                    }
                    else if (calNo >= FreqRefCalFileNumberOffset_Min && calNo <= FreqRefCalFileNumberOffset_Max)
                    {
                        accessModule = HADS.HardwareFactory.Instance.HardwareManager.GetHardware(HwDeploymentType.FreqRef) as IPimDiagAccess;
                        calNo -= ReceiverCalFileNumberOffset_Min;
                    }
                    else if (calNo >= SourceCalFileNumberOffset_Min && calNo <= SourceCalFileNumberOffset_Max)
                    {
                        accessModule =  HADS.HardwareFactory.Instance.HardwareManager.GetSource() as IPimDiagAccess;
                        // Rebases to a number within the module, e.g. 7005 becomes 5.
                        calNo -= SourceCalFileNumberOffset_Min;
                    }
                    else
                    {
                        // A number outside every range is accepted only with ReloadCalData, which
                        // reloads receiver and source cal data and skips either one that is not
                        // present; the method returns here either way, so the command switch below
                        // is not reached.
                        if (cmd == CommandType.ReloadCalData)   //this is used in the Method, RefreshAlleryCalData()
                        {
                            accessModule = HADS.HardwareFactory.Instance.HardwareManager.GetReceiver() as IPimDiagAccess;
                            if (accessModule != null)
                            {
                                accessModule.ReloadCalData();
                            }

                            accessModule = HADS.HardwareFactory.Instance.HardwareManager.GetSource() as IPimDiagAccess;
                            if (accessModule != null)
                            {
                                accessModule.ReloadCalData();
                            }
                        }
                        else
                        {
                            ErrorUtil.InsertAndTraceError(this, Agilent.Physics.ReportEnumType.MeasurementBadArgumentError, null, "Invalid FileNumber");
                        }

                        return;
                    }


                    // The as-casts give null when the factory returns nothing or returns a module
                    // without IPimDiagAccess.
                    if (accessModule == null)
                    {
                        ErrorUtil.InsertAndTraceError(this, Agilent.Physics.ReportEnumType.MeasurementResourceError, null, "No Hardware available for this FileNumber");

                        return;
                    }
                    switch (cmd)
                    {
                        // Init and Reset need no work here; the output stays 0.0.
                        case CommandType.Init:
                        case CommandType.Reset:
                            break;

                        case CommandType.SetCalValues:

                            // Single-value mode is used when either the expression or the array is
                            // missing or empty; the range path needs both.
                            if (indexExp == null || indexExp.Length == 0 || m_Inputs.InputDataArr == null || m_Inputs.InputDataArr.Length < 1)
                            {
                                double inputData = m_Inputs.InputData;
                                if (!accessModule.SetCalFileValue(calNo, index, inputData))
                                {
                                    string msg = "Error setting cal value for calfile # " + calNo.ToString() + ", Index " + index.ToString();

                                    ErrorUtil.InsertAndTraceError(this, Agilent.Physics.ReportEnumType.MeasurementImplementationError, null, msg);

                                    return;
                                }
                            }
                            else
                            {
                                // if inputDataArr is passed, the algorithm has to make some assumption about what the index means
                                // for now only use *one* expression: "Index >= [LOW] and Index < [HIGH]"
                                // ignores the "index"
                                double[] inputDataArr = m_Inputs.InputDataArr;
                                // The pattern is anchored and case-sensitive, so it accepts
                                // exactly a form like "Index >= 10 AND Index < 20", with single
                                // spaces and upper-case AND; low is inclusive and high exclusive.
                                Regex indexExpRegex = new Regex(@"^Index >= (\d+) AND Index < (\d+)$");
                                Match m = indexExpRegex.Match(indexExp);
                                if (m.Success)
                                {
                                    // int.Parse throws on a digit string too large for int; the
                                    // outer catch then reports it.
                                    int low = int.Parse(m.Groups[1].Value);
                                    int high = int.Parse(m.Groups[2].Value);

                                    // also check inputDataArr.Length to the expected number of elements
                                    if (inputDataArr.Length != high - low)
                                    {
                                        ErrorUtil.InsertAndTraceError(this, Agilent.Physics.ReportEnumType.MeasurementBadArgumentError, null, "The length of the InputDataArr does not match the index expression");

                                        return;
                                    }

                                    // Reached only after the length check, so for "Index >= 10 AND
                                    // Index < 20" the array holds exactly 10 values, for indices
                                    // 10 through 19.
                                    accessModule.SetCalFileRangeValue(calNo, low, high, inputDataArr);
                                    
                                }
                                else
                                {
                                    ErrorUtil.InsertAndTraceError(this, Agilent.Physics.ReportEnumType.MeasurementBadArgumentError, null, "Invalid Index Expression");
                                    return;
                                }

                                
                            }

                            break;
                        case CommandType.ClearCalFile:
                            accessModule.ClearCalFile(calNo);
                            break;
                        case CommandType.GetCalValues:
                            // Single-value read when no expression is given; the Index input
                            // selects the entry.
                            if (indexExp == null || indexExp.Length == 0)
                            {
                                double outputData = 0.0;
                                // On failure the error is recorded but execution continues, so
                                // whatever value the call left in outputData is still traced and
                                // returned.
                                if (!accessModule.GetCalFileValue(calNo, index, out outputData))
                                {
                                    string msg = "Error getting cal value for calfile # " + calNo.ToString() + ", Index " + index.ToString();

                                    ErrorUtil.InsertAndTraceError(this, Agilent.Physics.ReportEnumType.MeasurementImplementationError, null, msg);

                                }

                                // The trace string is built only at Verbose level.
                                if (PhysicsTrace.TraceLevel == SourceLevels.Verbose)
                                {
                                    PhysicsTrace.Trace(TraceEventType.Verbose, "Read value: " + outputData.ToString());
                                }

                                m_Outputs.SetOutputData(outputData);
                            }
                            else
                            {
                                Regex indexExpRegex = new Regex(@"^Index >= (\d+) AND Index < (\d+)$");
                                Match m = indexExpRegex.Match(indexExp);
                                if (m.Success)
                                {
                                    int low = int.Parse(m.Groups[1].Value);
                                    int high = int.Parse(m.Groups[2].Value);

                                    // Sized from the expression, e.g. 10 to 20 gives 10 elements;
                                    // if high is below low, the negative size throws and the outer
                                    // catch reports it. The out argument lets the module replace
                                    // this array.
                                    double[] outputDataArr = new double[high - low];

                                    accessModule.GetCalFileRangeValue(calNo, low, high, out outputDataArr);

                                    m_Outputs.SetOutputDataArr(outputDataArr);
                                }
                                else
                                {
                                    ErrorUtil.InsertAndTraceError(this, Agilent.Physics.ReportEnumType.MeasurementParameterUnsetError, null, "Invalid IndexExpression");
                                    return;
                                }
                            }

                            break;
                        case CommandType.WriteCalFile:
                        case CommandType.Store:
                            // Catching here lets the message carry the file number, and the
                            // failure becomes a recorded error instead of the generic exception
                            // report from the outer catch.
                            try
                            {
                                accessModule.WriteCalFile(calNo);
                            }
                            catch (Exception ex)
                            {
                                string msg = "Error Storing Cal File #" + calNo.ToString() + ", " + ex.Message;
                                ErrorUtil.InsertAndTraceError(this, Agilent.Physics.ReportEnumType.MeasurementImplementationError, null, msg);
                            }
                            break;
                        case CommandType.ReadCalFile:
                            try
                            {
                                accessModule.ReadCalFile(calNo);
                            }
                            catch (Exception ex)
                            {
                                string msg = "Error Retrieving Cal File #" + calNo.ToString() + ", " + ex.Message;

                                ErrorUtil.InsertAndTraceError(this, Agilent.Physics.ReportEnumType.MeasurementImplementationError, null, msg);

                            }
                            break;

                        // Any other command lands here, including ReloadCalData with a number
                        // inside one of the ranges.
                        default:
                            ErrorUtil.InsertAndTraceError(this, Agilent.Physics.ReportEnumType.MeasurementImplementationError, null, "Unknown command type");
                            break;
                    }
                }

            }
            catch (Exception ex)
            {

                // Any exception escaping the steps above is recorded here; the finally block then
                // attaches all errors recorded during this run to the outputs, including those
                // from early returns.
                ErrorUtil.InsertAndTraceException(this, Agilent.Physics.ReportEnumType.MeasurementImplementationError, null, ex);
            }
            finally
            {
                //---------------------------

                m_Outputs.setInformation(RetrieveErrorInfo());
            }
        }
        /// <summary>
        /// Sends the outputs of the most recent Execute through the filtered delivery below.
        /// </summary>
        public override void FireComplete()
        {
            FireComplete(this, m_Outputs);
        }

        #region AlignmentDataAlgorithm Complete Event


        public void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid)
        {
            // lock(this) serializes registration with delivery and removal, which all lock the
            // same object.
            lock (this)
            {
                if (m_CompleteEventsHashtable == null)
                {
                    m_CompleteEventsHashtable = new Hashtable();
                }
                // A handler already registered keeps its first Guid; registering it again with
                // another Guid changes nothing.
                if (!m_CompleteEventsHashtable.ContainsKey(handler))
                {
                    m_CompleteEventsHashtable.Add(handler, guid);

                    //Note: The following code is controversial,
                    //but there is an issue if the user opens and close a communication
                    //session multiple times without closing the PSA algorithm
                    //We don't know the exact number that should be used as threshold,
                    //but I think a number that is later than 200 is more appropritate;
                    //In the real world, I don't think the number of clients would exceed 20.


                    if (m_CompleteEventsHashtable.Count > 200)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "AlignmentDataAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");

                    }
                }
            }
        }
        public void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid)
        {
            lock (this)
            {
                if (m_CompleteEventsHashtable != null)
                {
                    // Removal is by delegate only; the guid argument is not used.
                    m_CompleteEventsHashtable.Remove(handler);
                }
            }
        }

        public void FireComplete(Object sender, Object args)
        {
            // With no handler ever registered there is nothing to deliver.
            if (m_CompleteEventsHashtable == null)
            {
                return;
            }
            lock (this)
            {


                // Keys are copied to a list first, so that removing a disconnected handler inside
                // the loop does not break enumeration of the hashtable.
                System.Collections.IEnumerator eventHandlerEnum = m_CompleteEventsHashtable.Keys.GetEnumerator();

                System.Collections.ArrayList removeItemList = new ArrayList();

                while (eventHandlerEnum.MoveNext())
                {
                    removeItemList.Add(eventHandlerEnum.Current);
                }

                eventHandlerEnum = removeItemList.GetEnumerator();

                // Change request:  CR_PSA_FileNotFound_0001
                // Problem found while certifying AgRFSA.HardwareMgr.1.8: Need to be able to filter events to specific clients
                while (eventHandlerEnum.MoveNext())
                {
                    CompleteEventHandler handler = null;

                    try
                    {
                        handler = (CompleteEventHandler)eventHandlerEnum.Current;

                        Guid guid = (Guid)m_CompleteEventsHashtable[handler];

                        // Every handler gets the result when the filter level is AllClients;
                        // otherwise only handlers registered with the Guid from the last Execute's
                        // parameters get it.
                        if ((this.EventFilterLevel == EventFilterLevel.AllClients) || (guid == m_Inputs.Guid))
                        {

                            // A remote client is called through BeginInvoke, so a slow or dead
                            // client does not hold up delivery to the others, and CompleteCallback
                            // collects the result. A local handler runs synchronously on this
                            // thread while the lock is held.
                            if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(handler.Target))
                            {
                                handler.BeginInvoke(this, args, new AsyncCallback(CompleteCallback), null);
                            }
                            else
                            {
                                //This section only occurs when using a local client and algorithm
                                handler(this, args);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        PhysicsTrace.TraceException("AlignmentDataAlgorithm.FireComplete()", ex);

                        // Only a socket failure, or a failure before the handler was cast, removes
                        // the entry; other exceptions from a handler are traced and the handler
                        // stays registered.
                        if ((handler == null) || (ex is SocketException))
                        {
                            PhysicsTrace.Trace(TraceEventType.Critical, "AlignmentDataAlgorithm.FireComplete() - Client disconnected, removing from hashtable");

                            // disconnection was detected, remove this sink
                            m_CompleteEventsHashtable.Remove(handler);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs when a remote BeginInvoke started in FireComplete finishes.
        /// </summary>
        public void CompleteCallback(IAsyncResult result)
        {
            CompleteEventHandler complete = null;
            try
            {
                // The IAsyncResult from a delegate BeginInvoke is a remoting AsyncResult, which
                // exposes the delegate that was invoked.
                System.Runtime.Remoting.Messaging.AsyncResult ar = (System.Runtime.Remoting.Messaging.AsyncResult)result;

                complete = (CompleteEventHandler)ar.AsyncDelegate;
                // EndInvoke rethrows any exception the remote call raised, which is how a lost
                // connection shows up here.
                complete.EndInvoke(ar);
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("AlignmentDataAlgorithm.CompleteCallback()", ex);

                if ((complete == null) || (ex is SocketException))
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "AlignmentDataAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");

                    // disconnection was detected, remove this sink
                    lock (this)
                    {
                        // Takes the same lock as FireComplete, because this callback runs on
                        // another thread.
                        m_CompleteEventsHashtable.Remove(complete);
                    }
                }
            }
        }
        #endregion

    } // public class AlignmentDataAlgorithm
} // namespace Agilent.SAPhysics.AlignmentData
