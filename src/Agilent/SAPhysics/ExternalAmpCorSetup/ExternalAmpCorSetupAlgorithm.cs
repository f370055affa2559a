using System;
using System.Threading;
using System.Collections;
using System.Diagnostics;
using System.Resources;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using Agilent.Physics;
using Agilent.Physics.Logging;

// SRS Namespaces
using Agilent.SAPhysics;

namespace Agilent.SAPhysics.ExternalAmpCorSetup
{
	/// <summary>
	/// Summary description for ExternalAmpCorSetupAlgorithm.
	/// </summary>
	public class ExternalAmpCorSetupAlgorithm: PhysicsAlgorithm, IExternalAmpCorSetupEventsAlgorithm
	{
		#region Start Member Variables

		ExternalAmpCorManager m_AmpCorMgr = null;
		ExternalAmpCorSetupParameters m_Inputs = null;
		CompleteEventArgs m_Outputs = null;
		Hashtable m_CompleteEventsHashtable;
		#endregion

		#region Start Methods

		#region Miscellaneous

		/// <summary>
		/// All instances work on the one shared manager, so the tables outlive any single
		/// algorithm.
		/// </summary>
		public ExternalAmpCorSetupAlgorithm(PhysicsServer server) : base(server)
		{
			m_AmpCorMgr = ExternalAmpCorManager.Instance;
		}

		/// <summary>
		/// Execute the algorithm.
		/// 
		/// </summary>
		/// <param name="parameters">Algorithm parameters.</param>
		public override void Execute(IPhysicsParameters parameters) 
		{
			try
			{
				m_Inputs = parameters as ExternalAmpCorSetupParameters;

				// Create Output EventArgs
				m_Outputs = new CompleteEventArgs();

				// Modify and Remove throw when the owner has no such table, and the catch records
				// that as this request's error.
				switch (m_Inputs.RequestMode)
				{
					case ExtAmpCorRequestMode.Add:
						m_AmpCorMgr.AddAmpCorData(m_Inputs.GUID, m_Inputs.ID, m_Inputs.Description, m_Inputs.Frequency, m_Inputs.Amplitude);
						break;

					case ExtAmpCorRequestMode.ModifyFreqAmpdB:
						m_AmpCorMgr.ModifyAmpCorData(m_Inputs.GUID, m_Inputs.ID, m_Inputs.Frequency, m_Inputs.Amplitude);
						break;

					case ExtAmpCorRequestMode.ModifyDescription:
						m_AmpCorMgr.ModifyAmpCorData(m_Inputs.GUID, m_Inputs.ID, m_Inputs.Description);
						break;

					case ExtAmpCorRequestMode.Remove:
						m_AmpCorMgr.RemoveAmpCorData(m_Inputs.GUID, m_Inputs.ID);
						break;

					case ExtAmpCorRequestMode.Reset:
						m_AmpCorMgr.ResetAmpCorData(m_Inputs.GUID);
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
				// This always runs, so the client gets the error information and the tables of
				// every owner even when the request failed.
				m_Outputs.AmpCorInfos = m_AmpCorMgr.GetAmpCorInfo();
			}
		}

		/// <summary>
		/// FireComplete.
		/// 
		/// </summary>
		public override void FireComplete()
		{
			this.FireComplete(this, m_Outputs);
		}
		
		#endregion // Misc

		#region Preview Methods

		/// <summary>
		/// LockedPreviewSettings.
		/// 
		/// </summary>
		/// <param name="parameters">Algorithm parameters.</param>
		/// <returns>Algorithm results as EventArgs object.</returns>
		protected override System.EventArgs LockedPreviewSettings(IPhysicsParameters parameters) 
		{
			// Preview is not supported, so every call returns only the error.
			CompleteEventArgs outputs = new CompleteEventArgs();
			
			// No Preview Mode supported for ExtAmpCor
			ErrorUtil.InsertAndTraceError(this, ReportEnumType.physicsException, null, "PreviewSettings is not supported in ExternalAmpCorSetup request");

			// Set the results
			outputs.setInformation(RetrieveErrorInfo());

			return outputs;
		}

		#endregion

		#region Event Publishing

		public void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid)
		{	
			// Acquire a mutex to prevent multiple threads from updating the m_CompleteEventsHashtable simultaneously.
			Monitor.Enter(this);
			
			if(m_CompleteEventsHashtable == null)
			{
				m_CompleteEventsHashtable = new Hashtable();
			}

			// Handlers are keyed by delegate. Delegates to the same method of the same target
			// compare equal, so a second registration keeps the first guid.
			if (!m_CompleteEventsHashtable.ContainsKey(handler))
			{
				m_CompleteEventsHashtable.Add(handler, guid);

				// Diagnostic in case we have a memory leak
				if (m_CompleteEventsHashtable.Count > 200)
				{
					PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "ExternalAmpCorSetupAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
				}
			}

			// Release the mutex that we acquired on this object.
			Monitor.Exit(this);
		}

		public void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid)
		{
			// Acquire a mutex to prevent multiple threads from updating the m_CompleteEventsHashtable simultaneously.
			Monitor.Enter(this);
			
			//	m_CompleteEventsHashtable should contain the handler
			if (m_CompleteEventsHashtable != null)
			{
				// guid is not used; the handler alone identifies the entry.
				m_CompleteEventsHashtable.Remove(handler);
			}

			// Release the mutex that we acquired on this object
			Monitor.Exit(this);
		}

		/// <summary>
		/// Handlers run while the lock on this object is held; CompleteCallback takes the same lock
		/// to remove a handler.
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
					// The stored guid is compared below with m_Inputs.Guid of the last executed
					// request, not with the table owner's GUID.
					eventHandler = (CompleteEventHandler)enumerator.Current;

					// Check the Guid for the event handler. Make sure event being fired is the event for which the guid was stored in the hashtable. 
					Guid guid = (Guid)m_CompleteEventsHashtable[eventHandler];

					// Fire event listener if the event relates to the filter level specified
					if (EventFilterLevel.anyRequest == this.EventFilterLevel || guid == m_Inputs.Guid)
					{
						if (RemotingServices.IsTransparentProxy(eventHandler.Target))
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
					// Only a null handler or a SocketException drops the registration; other
					// failures keep it.
					PhysicsTrace.TraceException("ExternalAmpCorSetupAlgorithm.FireComplete()", ex);

					// Check the exception if it was caused because of a remote event subscriber who is not longer
					// present.
					if (null == eventHandler || ex is System.Net.Sockets.SocketException)
					{
						PhysicsTrace.Trace(TraceEventType.Critical, "ExternalAmpCorSetupAlgorithm.FireComplete() - Client disconnected, removing from hashtable");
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
			// Runs on a thread-pool thread after a remote call ends, outside FireComplete's lock,
			// so it takes its own lock for the removal.
			CompleteEventHandler eventHandler = null;

			// Retrieve event handler from async result and Call EndInvoke
			try
			{
				AsyncResult ar = (AsyncResult)result;
				eventHandler = (CompleteEventHandler) ar.AsyncDelegate;
				// EndInvoke rethrows whatever the remote handler threw, and the catch below
				// inspects it.
				eventHandler.EndInvoke(ar);
			}
			catch(Exception e)
			{
				PhysicsTrace.TraceException("ExternalAmpCorSetupAlgorithm.CompleteCallback()", e);

				// Check the exception if it was caused because of a remote event subscriber who is not longer
				// present.
				if (null == eventHandler || e is System.Net.Sockets.SocketException)
				{
					PhysicsTrace.Trace(TraceEventType.Critical, "ExternalAmpCorSetupAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");
					// Client on the other end has diconnected. Remove CompleteEvent from egisterd event list
					lock (this) m_CompleteEventsHashtable.Remove(eventHandler);
				}
			}
		}
	#endregion // EventHandling

	#endregion // Public Methods
	}

	//////////////////
	// Algorithm Builder helper class
	//////////////////
	[RequestAttribute("ExternalAmpCorSetup")]
	public class ExternalAmpCorSetupAlgorithmBuilder : PhysicsAlgorithmBuilder
	{
		#region Private members

		protected IPhysicsAlgorithm m_Algorithm = null;

		#endregion
		
		#region Constructor

		public ExternalAmpCorSetupAlgorithmBuilder() : base()
		{
		}

		#endregion
		
		#region Public methods

		/// Restricted
		/// Request mode inherited via external interface.
		/// Server generated, user cannot override
		public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
		{
			// Each builder keeps one algorithm and hands out that same algorithm on every call.
			if (null == m_Algorithm)
			{
				m_Algorithm = new ExternalAmpCorSetupAlgorithm(server);
			}
			return m_Algorithm;
		}

		/// Restricted
		/// Request mode must be inherited via external interface.
		/// Disallow request mode override.
		public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args)
		{
			// Internal callers get a new algorithm each time, but the tables are still shared
			// through the manager.
			return new ExternalAmpCorSetupAlgorithm(server);
		}
		
		#endregion
	}
}
