using System;
using System.Collections;
using System.Threading;
using System.Reflection;
using System.Diagnostics;
using System.Resources;
using Agilent.Physics;

//Obt Namespaces
using Agilent.ObtPhysics;
using Agilent.ObtPhysics.Mpa;
using Agilent.Physics.Logging;
using Agilent.SAPhysics.AlignmentData;

namespace Agilent.SAPhysics.CRFSServiceCommand
{
	/// <summary>
	/// Summary description for CRFSServiceCommandAlgorithm.
	/// </summary>
	public class CRFSServiceCommandAlgorithm: PhysicsAlgorithm, ICRFSServiceCommandEventsAlgorithm
	{
		#region Member Variables

		// Define member variables
		private CRFSServiceCommandParameters m_Inputs = null;
		private CompleteEventArgs m_Outputs = null;
		private IPimDiagAccess m_Source;
		private IMpa m_Mpa;
		Hashtable m_CompleteEventsHashtable;
		#endregion


		#region Start Constructor

		/// <summary>
		/// Both hardware references are fetched once, here. If the source does not implement
		/// IPimDiagAccess, m_Source is null and every source command then fails inside Execute's
		/// catch.
		/// </summary>
		public CRFSServiceCommandAlgorithm(PhysicsServer server) : base(server)
		{
			// Intialize local references
			m_Source = HADS.HardwareFactory.Instance.HardwareManager.GetSource() as IPimDiagAccess;
			m_Mpa = HADS.HardwareFactory.Instance.HardwareManager.Mpa;
		}

		#endregion

		#region Preview methods

		/// <summary>
		/// Returning true asks for this algorithm to run on its own, because its commands change
		/// calibration and flash state that the whole source shares.
		/// </summary>
		public override bool ExclusiveExecution { get { return true; } }

		#endregion

		#region Execute Method

		/// <summary>
		/// Every error is caught and recorded. The finally block always attaches the collected
		/// error information to m_Outputs, so FireComplete reports it.
		/// </summary>
		public override void Execute(IPhysicsParameters parameters)
		{
			try
			{
				// Local instances
				m_Inputs = parameters as CRFSServiceCommandParameters;
			
				// Create Output EventArgs
				m_Outputs = new CompleteEventArgs();

				// Switch into the correct command option
				switch(m_Inputs.ServiceCommand)
				{
					case CRFSourceServiceCommand.GetCalFileMap:
						m_Outputs.SetCalFileMap(GetCalFileMap());
						break;

					case CRFSourceServiceCommand.GetCalTableSize:
						// The table number arrives as a double and is rounded half away from zero
						// before the offset is removed. Example: 812.5 rounds to 813, and with an
						// offset of 800 the index passed to the source is 13.
						int tableLoc = (int) Math.Round(m_Inputs.Parameters[0], MidpointRounding.AwayFromZero);
						tableLoc -= AlignmentDataAlgorithm.SourceCalFileNumberOffset_Min;
						m_Outputs.SetCalTableSize(m_Source.GetCalFileSize(tableLoc));
						break;

					case CRFSourceServiceCommand.LoadCalData:
						ReloadCalData();
						break;

					// Magnitude offsets
					case CRFSourceServiceCommand.NoiseMagnitude:
					case CRFSourceServiceCommand.SourceMagnitude:
					case CRFSourceServiceCommand.YTFMagnitude:
					case CRFSourceServiceCommand.PretriggerMagnitude:

					// Phase offsets
					case CRFSourceServiceCommand.NoisePhase:
					case CRFSourceServiceCommand.SourcePhase:
					case CRFSourceServiceCommand.YTFPhase:
					case CRFSourceServiceCommand.PretriggerPhase:

						// Set I/Q
					case CRFSourceServiceCommand.Timebase:
					case CRFSourceServiceCommand.ABDelta:
					case CRFSourceServiceCommand.LowBandYigAmplitude:
					case CRFSourceServiceCommand.HighBandYigAmplitude:

						// The enum member's name is used as the calibration key, so renaming any
						// member in this group changes which value is written.
						m_Source.SetValueInCalibration(this.m_Inputs.ServiceCommand.ToString(), this.m_Inputs.Parameters[0]);
						break;

						// Get Calibration Data
					case CRFSourceServiceCommand.NoisePath:
					case CRFSourceServiceCommand.SourcePath:
					case CRFSourceServiceCommand.YTFPath:
					case CRFSourceServiceCommand.PretriggerPath:

					case CRFSourceServiceCommand.Wavelength:
					case CRFSourceServiceCommand.YigMarkerLead:
					case CRFSourceServiceCommand.RecalPretriggerWindow:
					case CRFSourceServiceCommand.YigLinearity:
					case CRFSourceServiceCommand.LowBandYigScale: // HMS
					case CRFSourceServiceCommand.HighBandYigScale:

						// As with the set commands, the member name is the key of the value read
						// back into IQValue.
						this.m_Outputs.SetIQValue(this.m_Source.GetValueInCalibration(this.m_Inputs.ServiceCommand.ToString()));
						break;

					case CRFSourceServiceCommand.ClearOverrides:
						m_Source.ClearCalOverrides();
						break;

					case CRFSourceServiceCommand.WriteDataToFlash:
						// This is a little clunky until we can get all the cal data
						// into one location
						WriteDataToFlash();
						break;

					case CRFSourceServiceCommand.LoadDataFromFlash:
						LoadDataFromFlash();
						break;

					// Enable/disable only IF path temperature compensation
					case CRFSourceServiceCommand.TurnOnTempComp:
						// Any argument above 0.1 means on, so 1.0 enables and 0 disables. Transmit
						// and receive compensation are always switched together.
						bool turnOn = (m_Inputs.Parameters[0] > .1) ? true : false;
						m_Mpa.TxTempCompOn = turnOn;
						m_Mpa.RxTempCompOn = turnOn;
						break;
				}
			}
			catch (Exception e)
			{
				ErrorUtil.InsertAndTraceException(this, ReportEnumType.physicsException, null, e);
			}
			finally
			{
				// Set the results
				m_Outputs.setInformation(RetrieveErrorInfo());
			}
		}

		/// <summary>
		/// FireComplete
		/// 
		/// </summary>
		public override void FireComplete()
		{
			// Sends the outputs built by the last Execute to the registered listeners.
			this.FireComplete(this, m_Outputs);
		}

		#endregion 

		#region Local Methods

		/// <summary>
		/// This method queries the cal files on the instrument and constructs
		/// a mapping from the file number to the description.
		/// </summary>
		/// <returns></returns>
		private Hashtable GetCalFileMap()
		{
			//Do any additional prefixing required by Module - This must match the prefix used
			//in SAInstrument as it queries for table numbers before calling GetCalFileMap when
			//communicating with modules - he he. SAInstrument gets all the table numbers with a
			//prefix from the module and uses the file number presented to it (ex 810) to find the
			//Table number in the map made by this call.
			//The complication until HMS partitions the cal files is that the modules store their
			//cal data in files: 900, 901, 1100, 1101. All of the non-module cal files are in the
			//mid 800's, take advantage of this to specifically pull out module cal files.
			string prefix = HADS.HardwareFactory.Instance.HardwareManager.GetPrefix(this.m_Source as PimObject);

			// Table based cal
			return this.m_Source.GetCalFileMap(AlignmentDataAlgorithm.SourceCalFileNumberOffset_Min, prefix);
		}

		private void ReloadCalData()
		{
			m_Source.ReloadCalData();
		}

		private void LoadDataFromFlash()
		{
			string prefix = HADS.HardwareFactory.Instance.HardwareManager.GetPrefix(this.m_Source as PimObject);

			System.Collections.Generic.List<int> calFileList = new System.Collections.Generic.List<int>();
			// The source lists full file numbers. Subtracting the same offset used by
			// GetCalTableSize gives the index that ReadCalFile takes.
			calFileList = this.m_Source.GetCalFileIds(AlignmentDataAlgorithm.SourceCalFileNumberOffset_Min, prefix);

			for (int i = 0; i < calFileList.Count; i++)
			{
				m_Source.ReadCalFile(calFileList[i] - AlignmentDataAlgorithm.SourceCalFileNumberOffset_Min);
			}
		}

		private void WriteDataToFlash()
		{
			string prefix = HADS.HardwareFactory.Instance.HardwareManager.GetPrefix(this.m_Source as PimObject);

			System.Collections.Generic.List<int> calFileList = new System.Collections.Generic.List<int>();
			calFileList = this.m_Source.GetCalFileIds(AlignmentDataAlgorithm.SourceCalFileNumberOffset_Min, prefix);

			for (int i = 0; i < calFileList.Count; i++)
			{
				// Writes back every listed cal file, using the same offset-adjusted indices that
				// LoadDataFromFlash reads.
				m_Source.WriteCalFile(calFileList[i] - AlignmentDataAlgorithm.SourceCalFileNumberOffset_Min);
			}
		}

		#endregion

		#region Event Publishing

		/// <summary>
		/// Stores one entry per delegate, with the caller's request Guid as its value. Registering
		/// the same handler again keeps its first Guid. Passing 200 handlers only writes a trace;
		/// the handler is still added.
		/// </summary>
		public void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid)
		{	
			// Acquire a mutex to prevent multiple threads from updating the m_CompleteEventsHashtable simultaneously.
			Monitor.Enter(this);
			
			if(m_CompleteEventsHashtable == null)
			{
				m_CompleteEventsHashtable = new Hashtable();
			}

			if (!m_CompleteEventsHashtable.ContainsKey(handler))
			{
				m_CompleteEventsHashtable.Add(handler, guid);

				// Diagnostic in case we have a memory leak
				if (m_CompleteEventsHashtable.Count > 200)
				{
					PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "CRFSServiceCommandAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
				}
			}

			// Release the mutex that we acquired on this object.
			Monitor.Exit(this);
		}

		/// <summary>
		/// Removal matches on the delegate alone. A handler that was never added is ignored.
		/// </summary>
		public void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid)
		{
			// Acquire a mutex to prevent multiple threads from updating the m_CompleteEventsHashtable simultaneously.
			Monitor.Enter(this);
			
			//	m_CompleteEventsHashtable should contain the handler
			if (m_CompleteEventsHashtable != null)
			{
				m_CompleteEventsHashtable.Remove(handler);
			}

			// Release the mutex that we acquired on this object
			Monitor.Exit(this);
		}

		/// <summary>
		/// Delivers args to each handler whose stored Guid matches the current request, or to every
		/// handler when EventFilterLevel is anyRequest. Keys are copied first so that removals
		/// inside the loop do not break the enumeration.
		/// </summary>
		public void FireComplete(object sender, object args)
		{
			// User can register for the event without acquiring the mutex.
			if (null == m_CompleteEventsHashtable)
				return;

			// Acquire a mutex to prevent multiple threads from updating the m_CompleteEventsHashtable simultaneously.
			Monitor.Enter(this);

			// Copy the hastable keys to the ArrayList variable keys to iterate through. We cannot directly modify the hashtable as it may lead to the InvalidOperationException below.
			/* "Multi-threaded reading is still permitted if the collection and call Remove to remove the element is modified by creating a new collection with the changes...... 
			     The enumerator does not have exclusive access to the collection; therefore, when a collection is modified, the enumerator is unreliable." */
			System.Collections.IEnumerator enumerator = m_CompleteEventsHashtable.Keys.GetEnumerator();
			System.Collections.ArrayList keys = new System.Collections.ArrayList();
			while (enumerator.MoveNext())
			{
				keys.Add(enumerator.Current);
			}

			enumerator = keys.GetEnumerator();
			// Loop through all registered event handlers.
			while (enumerator.MoveNext())
			{
				CompleteEventHandler eventHandler = null;

				try
				{
					eventHandler = (CompleteEventHandler)enumerator.Current;

					// Check the Guid for the event handler. Make sure event being fired is the event for which the guid was stored in the hashtable. 
					Guid guid = (Guid)m_CompleteEventsHashtable[eventHandler];

					// Fire event listener if the event relates to the filter level specified
					if (EventFilterLevel.anyRequest == this.EventFilterLevel || guid == m_Inputs.Guid)
					{
						// Remoting proxies are called with BeginInvoke, and CompleteCallback
						// collects their result. Local handlers run on this thread while the lock
						// is held.
						if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(eventHandler.Target))
						{	
							// For a remote listener, invoke the listener asynchronously
							eventHandler.BeginInvoke(this, args, new AsyncCallback(CompleteCallback), null);
						}
						else
						{
							// For a local listener, invoke the listener synchronously
							eventHandler.Invoke(this, args);
						}
					}
				}
				catch (Exception ex)
				{
					PhysicsTrace.TraceException("CRFSServiceCommandAlgorithm.FireComplete()", ex);

					// Check the exception if it was caused because of a remote event subscriber who is not longer
					// present.
					if (null == eventHandler || ex is System.Net.Sockets.SocketException)
					{
						// A handler is removed only when its cast failed or a socket error
						// occurred. Other exceptions leave it registered for the next event.
						PhysicsTrace.Trace(TraceEventType.Critical, "CRFSServiceCommandAlgorithm.FireComplete() - Client disconnected, removing from hashtable");
						// Client on the other end has diconnected. Remove CompleteEvent from egisterd event list
						m_CompleteEventsHashtable.Remove(eventHandler);
					}
				}
			}

			// Release the mutex that we acquired on this object.
			Monitor.Exit(this);
		}

		/// <summary>
		/// CompleteCallback
		/// </summary>
		public void CompleteCallback(IAsyncResult result)
		{
			// Runs when an asynchronous remote call finishes. EndInvoke rethrows any exception the
			// remote handler raised, which is how a disconnected client is detected. The removal
			// takes the same monitor on this that FireComplete holds.
			CompleteEventHandler eventHandler = null;

			// Retrieve event handler from async result and Call EndInvoke
			try
			{
				System.Runtime.Remoting.Messaging.AsyncResult ar = (System.Runtime.Remoting.Messaging.AsyncResult)result;
				eventHandler = (CompleteEventHandler) ar.AsyncDelegate;
				eventHandler.EndInvoke(ar);
			}
			catch(Exception e)
			{
				PhysicsTrace.TraceException("CRFSServiceCommandAlgorithm.CompleteCallback()", e);

				// Check the exception if it was caused because of a remote event subscriber who is not longer
				// present.
				if (null == eventHandler || e is System.Net.Sockets.SocketException)
				{
					PhysicsTrace.Trace(TraceEventType.Critical, "CRFSServiceCommandAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");
					// Client on the other end has diconnected. Remove CompleteEvent from egisterd event list
					lock (this) m_CompleteEventsHashtable.Remove(eventHandler);
				}
			}
		}
		#endregion

	}

	//////////////////
	// Algorithm Builder helper class
	//////////////////
	[RequestAttribute("CRFSServiceCommand")]
	public class CRFSServiceCommandAlgorithmBuilder : PhysicsAlgorithmBuilder
	{
		#region Private members

		protected IPhysicsAlgorithm m_Algorithm = null;

		#endregion

		#region Constructor

		public CRFSServiceCommandAlgorithmBuilder() : base()
		{
		}

		#endregion

		#region Public methods

		/// Restricted
		/// Request mode inherited via external interface.
		/// Server generated, user cannot override
		public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
		{
			// One algorithm instance is cached per builder and returned for every external
			// request, so its handler table persists across requests.
			if (null == m_Algorithm)
			{
				m_Algorithm = new CRFSServiceCommandAlgorithm(server);
			}
			return m_Algorithm;
		}

		/// Restricted
		/// Request mode must be inherited via external interface.
		/// Disallow request mode override.
		public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args)
		{
			// Internal callers always get a new instance with its own empty handler table,
			// separate from the cached one.
			return new CRFSServiceCommandAlgorithm(server);
		}

		#endregion
	}
}
