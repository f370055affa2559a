using System;
using System.Collections;
using System.Diagnostics;
using System.Resources;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using Agilent.Physics;
using Agilent.SAPhysics;
using Agilent.ObtPhysics;
using Agilent.Physics.Logging;

namespace Agilent.SAPhysics.DANLBuckets
{
	/// <summary>
	/// Summary description for DANLBucketsAlgorithm.
	/// </summary>
	public class DANLBucketsAlgorithm: PhysicsAlgorithm, IDANLBucketsEventsAlgorithm
	{	
		#region Private Fields
		/// <summary>
		/// Both stay null until Execute runs. FireComplete before that passes null as args.
		/// </summary>
		DANLBucketsParameters m_Inputs = null;

		CompleteEventArgs m_Outputs = null;

		Hashtable m_CompleteEventsHashtable;
		#endregion
		
		#region Construction and Destruction

		public DANLBucketsAlgorithm(PhysicsServer server) : base(server)
		{
		}

		#endregion

		#region Preview methods

		/// <summary>
		/// LockedPreviewSettings
		/// </summary>
		/// <param name="parameters"></param>
		/// <returns>PreviewSettings results</returns>
		protected override EventArgs LockedPreviewSettings(IPhysicsParameters parameters)
		{
			// Use this overriden method to implement PreviewSettings.
			CompleteEventArgs outputs = new CompleteEventArgs();
		
			// Nothing is computed, so the result carries only the error info.
			try
			{
			}
			finally
			{
				// Set the results.
				outputs.setInformation(RetrieveErrorInfo());
			}

			return outputs;		
		}


		#endregion

		#region Execute
		/// <summary>
		/// Execute the algorithm for DanlBuckets
		/// 
		/// </summary>
		/// <param name="parameters">Algorithm parameters.</param>
		public override void Execute(IPhysicsParameters parameters)
		{
			// The result carries no data, only whatever error info was recorded.
			try
			{
				// Initialize the values of parameters and array
				m_Inputs = parameters as DANLBucketsParameters;
			
				// Create output EventArgs
				m_Outputs = new CompleteEventArgs();

				// unsupported
				PhysicsTrace.Trace(TraceEventType.Error,this.ToString()+".Execute - unsupported");
			}
			catch (Exception e)
			{
				ErrorUtil.InsertAndTraceException(this, ReportEnumType.physicsException, null, e);
			}
			finally
			{
				// Set the results.
				m_Outputs.setInformation(RetrieveErrorInfo());
			}
		}

		#endregion

		#region Event Handling

		/// <summary>
		/// FireComplete
		/// 
		/// </summary>
		public override void FireComplete()
		{
			// This passes m_Outputs from the last Execute. On a shared instance that is whichever
			// request ran last.
			this.FireComplete(this, m_Outputs);
		}
		
		/// <summary>
		/// Register for the DANLBuckets complete event.
		/// The handler is notified when the algorithm completes processing and
		/// the results are ready.
		/// </summary>
		/// <param name="handler"></param>
		/// <param name="guid"></param>
		public void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid)
		{
			// Acquire a mutex to prevent multiple threads from updating the m_CompleteEventsHashtable simultaneously.
			Monitor.Enter(this);
			
			if(m_CompleteEventsHashtable == null)
			{
				m_CompleteEventsHashtable = new Hashtable();
			}

			// Delegates compare by target and method, so re-adding an equal handler keeps its
			// first guid.
			if (!m_CompleteEventsHashtable.ContainsKey(handler))
			{
				m_CompleteEventsHashtable.Add(handler, guid);

				// Diagnostic in case we have a memory leak
				if (m_CompleteEventsHashtable.Count > 200)
				{
					PhysicsTrace.Trace(TraceEventType.Critical,"DANLBucketsAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
				}
			}

			// Release the mutex that we acquired on this object.
			Monitor.Exit(this);
		}

		/// <summary>
		/// Unregister from the DANLBuckets complete event.
		/// </summary>
		/// <param name="handler"></param>
		/// <param name="guid"></param>
		public void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid)
		{
			// Acquire a mutex to prevent multiple threads from updating the m_CompleteEventsHashtable simultaneously.
			Monitor.Enter(this);
			
			//	m_CompleteEventsHashtable should contain the handler
			if (m_CompleteEventsHashtable != null)
			{
				// guid is not used, and a handler that is not present is a no-op.
				m_CompleteEventsHashtable.Remove(handler);
			}

			// Release the mutex that we acquired on this object
			Monitor.Exit(this);
		}

		/// <summary>
		/// Fire complete events for registered clients, host all exceptions internally
		/// </summary>
		/// <param name="sender">Object that originated this event, i.e. us</param>
		/// <param name="args">Data to pass on to event handlers</param>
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
			// A copy of the keys, so entries can be removed inside the loop below.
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
						// A local listener runs on this thread while the lock is held. A listener
						// that re-enters this object from another thread would wait on it.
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
					// Only a SocketException removes the handler. Other exceptions keep it
					// registered.
					PhysicsTrace.TraceException("DANLBucketsAlgorithm.FireComplete()", ex);

					// Check the exception if it was caused because of a remote event subscriber who is not longer
					// present.
					if (null == eventHandler || ex is System.Net.Sockets.SocketException)
					{
						PhysicsTrace.Trace(TraceEventType.Critical,"DANLBucketsAlgorithm.FireComplete() - Client disconnected, removing from hashtable");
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
			// This runs on a worker thread. The lock below uses the same monitor as
			// Monitor.Enter(this) above.
			CompleteEventHandler eventHandler = null;

			// Retrieve event handler from async result and Call EndInvoke
			try
			{
				AsyncResult ar = (AsyncResult)result;
				eventHandler = (CompleteEventHandler) ar.AsyncDelegate;
				eventHandler.EndInvoke(ar);
			}
			catch(Exception e)
			{
				PhysicsTrace.TraceException("DANLBucketsAlgorithm.CompleteCallback()", e);

				// Check the exception if it was caused because of a remote event subscriber who is not longer
				// present.
				if (null == eventHandler || e is System.Net.Sockets.SocketException)
				{
					PhysicsTrace.Trace(TraceEventType.Critical,"DANLBucketsAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");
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
	[RequestAttribute("DANLBuckets")]
	public class DANLBucketsAlgorithmBuilder : PhysicsAlgorithmBuilder
	{
		#region Private members

		/// <summary>
		/// Caches one algorithm, so every ConstructAlgorithm call returns the same instance,
		/// sharing its handler table and last inputs. The server passed on later calls is ignored.
		/// </summary>
		protected IPhysicsAlgorithm m_Algorithm = null;

		#endregion
		
		#region Constructor

		public DANLBucketsAlgorithmBuilder() : base()
		{
		}

		#endregion
		
		#region Public methods

		/// Restricted
		/// Request mode inherited via external interface.
		/// Server generated, user cannot override
		public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
		{
			if (null == m_Algorithm)
			{
				m_Algorithm = new DANLBucketsAlgorithm(server);
			}
			return m_Algorithm;
		}

		/// Restricted
		/// Request mode must be inherited via external interface.
		/// Disallow request mode override.
		public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args)
		{
			// Not cached: each internal caller gets its own instance with its own handler table.
			return new DANLBucketsAlgorithm(server);
		}
		
		#endregion
	}
}
