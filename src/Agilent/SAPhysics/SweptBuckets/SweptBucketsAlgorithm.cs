using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Remoting.Messaging;
using Agilent.Physics;
using Agilent.Physics.Logging;
using Agilent.SAPhysics;
using Agilent.SAPhysics.DSPSignal;

namespace Agilent.SAPhysics.SweptBuckets
{
	/// <summary>
	/// Keeps one handler table per event kind, each mapping a handler delegate to the Guid it was
	/// added with. All table access locks this instance.
	/// </summary>
	public class SweptBucketsAlgorithm : PhysicsAlgorithm, ISweptBucketsEventsAlgorithm
	{
		// Private fields

		private SweptBucketsParameters m_Inputs;
		private CompleteEventArgs m_Outputs;
		private NewDataEventArgs m_IncrementalOutputs;

		HADS.SigAcq.FireWaitForTriggerDelegate m_FireWaitForTriggerDelegate;
		HADS.SigAcq.FireTriggerDelegate m_FireTriggerDelegate;

		/// <summary>
		/// Created by the first Add call for that event kind. While a table is null, its Fire
		/// method returns at once.
		/// </summary>
		private Hashtable m_CompleteEventsHashtable;
		private Hashtable m_NewDataEventsHashtable;
		private Hashtable m_TriggerEventsHashtable;
		private Hashtable m_WaitForTriggerEventsHashtable;
		// Constructor
		public SweptBucketsAlgorithm(Agilent.Physics.PhysicsServer server) : base(server)
		{
			// Bound once, to this instance's FireWaitForTrigger and FireTrigger, in the delegate
			// types of HADS.SigAcq.
			m_FireWaitForTriggerDelegate = new HADS.SigAcq.FireWaitForTriggerDelegate(FireWaitForTrigger);
			m_FireTriggerDelegate = new HADS.SigAcq.FireTriggerDelegate(FireTrigger);
		}

		/// <summary>
		/// Traces the request as unsupported and returns an empty CompleteEventArgs. Any exception
		/// is recorded through ErrorUtil, not thrown.
		/// </summary>
		protected override System.EventArgs LockedPreviewSettings(IPhysicsParameters parameters)
		{
			CompleteEventArgs outputs = new CompleteEventArgs();
			try
			{
				PhysicsTrace.Trace(TraceEventType.Error, "SweptBucketsAlgorithm Unsupported request");
			}
			catch (Exception e)
			{
				ErrorUtil.InsertAndTraceException(this, ReportEnumType.REPORT_EXCEPTION, null, e);				
			}
			return outputs;
		}

		public override void Execute (IPhysicsParameters parameters)
		{
			try
			{
				// copy input arguments for access
				m_Inputs = (parameters as SweptBucketsParameters).Clone() as SweptBucketsParameters;
				// m_Inputs.Guid, set just above, is what every Fire method compares handler Guids
				// against. So it must be in place before any event fires.
				m_Outputs = new CompleteEventArgs();			
				PhysicsTrace.Trace(TraceEventType.Error, "SweptBucketsAlgorithm Unsupported request");
			}
			catch (Exception e)
			{
				ErrorUtil.InsertAndTraceException(this, ReportEnumType.REPORT_EXCEPTION, null, e);				
			}
			finally
			{

				// must always fire data record
				m_Outputs.setInformation(RetrieveErrorInfo());  //collected error information for diagnostics
				// Runs even after an exception, so the result still carries the request's ID and
				// the collected error information.
				m_Outputs.SetRequestID(m_Inputs.RequestID);

				// let's return m_Outputs on Getupdate, we will see what happens
				m_returnData = m_Outputs;		
			}
			return;
		}

		public override void Abort (IPhysicsParameters parameters)
		{
			try
			{
				// A failure here is only traced. FireAbort in finally still runs for any non-null
				// parameters, so abort listeners hear of it either way.
				m_server.AbortParameter(parameters);
			}
			catch (Exception e)
			{
				PhysicsTrace.TraceException("SweptBucketsAlgorithm.Abort()", e);
			}
			finally
			{
				if (parameters != null)
				{
					base.FireAbort(parameters);
				}
			}
			return;
		}

		public override void FireComplete()
		{
			// Fires the result of the last Execute, through the table-based FireComplete below.
			FireComplete(this, m_Outputs);
		}

		private void FireNewData()
		{
			m_IncrementalOutputs = new NewDataEventArgs();
			m_IncrementalOutputs.setInformation(RetrieveErrorInfo());
			m_IncrementalOutputs.SetRequestID(m_Inputs.RequestID);
			
			// An update with no buckets is dropped. Clients get a NewData event only once
			// NumberOfBuckets is above 0.
			if ( m_IncrementalOutputs.NumberOfBuckets > 0 )
				FireNewData(this, m_IncrementalOutputs);
				
			return;
		}



		// ******************
		// Event Handling (Boilerplate)
		// ******************
		// We may need to reconsider this mechanism
		// it may generate unreasonable overhead with a lot of History
		// Perhaps we do not have an M:N problem here also
		// What happens to the current connection pair when a new connection is made?

		public void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid)
		{
			// Add, Remove, Fire and the callbacks all lock this same object, so the table is never
			// changed while another of them is using it.
			System.Threading.Monitor.Enter(this);
			if (m_CompleteEventsHashtable == null)
			{
				m_CompleteEventsHashtable = new Hashtable();
			}
			// A handler already present keeps its first Guid; adding it again with another Guid
			// changes nothing.
			if (!m_CompleteEventsHashtable.ContainsKey(handler))
			{
				m_CompleteEventsHashtable.Add(handler, guid);
				// Only traced. The handler is still kept, so the table has no upper bound.
				if ( m_CompleteEventsHashtable.Count > 200 ) 
				{
					// We should see this so we know there is a problem
					PhysicsTrace.Trace(TraceEventType.Critical, "SweptBucketsAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
				} 
			}
			System.Threading.Monitor.Exit(this);
		}

		public void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid)
		{
			System.Threading.Monitor.Enter(this);
			if (m_CompleteEventsHashtable != null)
			{
				// Removal is by handler alone; guid is not compared. Removing a handler that is
				// not present does nothing.
				m_CompleteEventsHashtable.Remove(handler);
			}
			System.Threading.Monitor.Exit(this);

		}

		public void FireComplete(object sender, object args)
		{
			// Checked before taking the lock, so firing before any handler was ever added costs
			// nothing.
			if (m_CompleteEventsHashtable == null)
			{
				return;
			}

			System.Threading.Monitor.Enter(this);

			// In case there are no clients attached
			// client detached during the event jam
			// event argument client disconnect error
			// It is possible that a client TCP connection is reset at any time
			// We can't rely on unsubscribe when the client disconnects

			// Since any of our event invokation might affect the loop counter
			// or produce other undesireable effects,
			// we need to defer invokation until after the enumeration has been completed

			IEnumerator itr = m_CompleteEventsHashtable.Keys.GetEnumerator();
			// The handlers are run from this copy, because the catch below can remove entries.
			// Removing from the live key collection while enumerating it would make the next
			// MoveNext throw.
			System.Collections.ArrayList deferred = new System.Collections.ArrayList();
			while (itr.MoveNext())
			{
				deferred.Add(itr.Current);
			}
			itr = deferred.GetEnumerator();

			while (itr.MoveNext())
			{
				CompleteEventHandler handler = null;
				try
				{
					handler = (CompleteEventHandler)itr.Current;
					Guid guid = (Guid)m_CompleteEventsHashtable[handler];	
					// With FILTER_LEVEL_ALL every handler gets the event. Otherwise only handlers
					// added with the Guid of the current request get it.
					if ((EventFilterLevel == EventFilterLevel.FILTER_LEVEL_ALL) || (guid == m_Inputs.Guid))
					{
						// For a transparent proxy the handler is in another process or domain.
						// BeginInvoke returns without waiting for it, and CompleteCallback ends
						// the call. A local handler runs inline on this thread while the lock is
						// held.
						if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(handler.Target))
						{
							handler.BeginInvoke(this, args, new AsyncCallback(CompleteCallback), null);
						}
						else
						{
							handler.Invoke(this, args);
						}
					}
				}
				catch (Exception e)
				{
					PhysicsTrace.TraceException("SweptBucketsAlgorithm.FireComplete()", e);
					// If we were not able to get the handler, we better not try
					// To remove it and just crash/exit
					if ((handler == null) || (e is System.Net.Sockets.SocketException ) )
					{					
						PhysicsTrace.Trace(TraceEventType.Critical, "SweptBucketsAlgorithm.FireComplete() - Client disconnected, removing from hashtable");
						m_CompleteEventsHashtable.Remove(handler);
					}
				}
			}

			System.Threading.Monitor.Exit(this);

		}

		//Just in case asynchronous callback might need to do something
		// Perhaps all that is needed is an EndInvoke
		
		public void CompleteCallback(System.IAsyncResult result)
		{
			CompleteEventHandler h = null;
			try
			{
				// The AsyncResult gives back the delegate BeginInvoke was called on. EndInvoke on
				// it rethrows any exception the remote handler raised, which the catch handles.
				AsyncResult delegateResult = (AsyncResult)result;
				h = (CompleteEventHandler)delegateResult.AsyncDelegate;
				h.EndInvoke(delegateResult);
			}
			catch ( Exception e )
			{
				PhysicsTrace.TraceException("SweptBucketsAlgorithm.CompleteCallback()", e);
				// If we were not able to get the handler, we better not try
				// To remove it and just crash/exit
				if ((h == null) || (e is System.Net.Sockets.SocketException ) )
				{					
					PhysicsTrace.Trace(TraceEventType.Critical, "SweptBucketsAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");
					// Runs on a callback thread, not under the lock taken in FireComplete, so it
					// locks this before changing the table.
					lock (this) m_CompleteEventsHashtable.Remove(h);
				}
			}
		}

		public void AddNewDataEventHandler(NewDataEventHandler handler, Guid guid)
		{
			System.Threading.Monitor.Enter(this);
			if (m_NewDataEventsHashtable == null)
			{
				m_NewDataEventsHashtable = new Hashtable();
			}
			if (!m_NewDataEventsHashtable.ContainsKey(handler))
			{
				m_NewDataEventsHashtable.Add(handler, guid);
				if ( m_NewDataEventsHashtable.Count > 200 ) 
				{
					// We should see this so we know there is a problem
					PhysicsTrace.Trace(TraceEventType.Critical, "SweptBucketsAlgorithm.AddNewDataEventHandler() - Number of event handlers > 200, memory problems possible");
				} 
			}
			System.Threading.Monitor.Exit(this);
		}

		public void RemoveNewDataEventHandler(NewDataEventHandler handler, Guid guid)
		{
			System.Threading.Monitor.Enter(this);
			if (m_NewDataEventsHashtable != null)
			{
				m_NewDataEventsHashtable.Remove(handler);
			}
			System.Threading.Monitor.Exit(this);

		}

		/// <summary>
		/// Same snapshot, Guid filter, proxy handling and removal rules as FireComplete, for
		/// NewData handlers.
		/// </summary>
		public void FireNewData(object sender, object args)
		{
			if (m_NewDataEventsHashtable == null)
			{
				return;
			}

			System.Threading.Monitor.Enter(this);

			// In case there are no clients attached
			// client detached during the event jam
			// event argument client disconnect error
			// It is possible that a client TCP connection is reset at any time
			// We can't rely on unsubscribe when the client disconnects

			// Since any of our event invokation might affect the loop counter
			// or produce other undesireable effects,
			// we need to defer invokation until after the enumeration has been completed

			IEnumerator itr = m_NewDataEventsHashtable.Keys.GetEnumerator();
			System.Collections.ArrayList deferred = new System.Collections.ArrayList();
			while (itr.MoveNext())
			{
				deferred.Add(itr.Current);
			}
			itr = deferred.GetEnumerator();

			while (itr.MoveNext())
			{
				NewDataEventHandler handler = null;
				try
				{
					handler = (NewDataEventHandler)itr.Current;
					Guid guid = (Guid)m_NewDataEventsHashtable[handler];	
					// Filters by the Guid of the current request, as in FireComplete.
					if ((EventFilterLevel == EventFilterLevel.FILTER_LEVEL_ALL) || (guid == m_Inputs.Guid))
					{
						if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(handler.Target))
						{
							handler.BeginInvoke(this, args, new AsyncCallback(NewDataCallback), null);
						}
						else
						{
							handler.Invoke(this, args);
						}
					}
				}
				catch (Exception e)
				{
					PhysicsTrace.TraceException("SweptBucketsAlgorithm.FireNewData()", e);
					// If we were not able to get the handler, we better not try
					// To remove it and just crash/exit
					if ((handler == null) || (e is System.Net.Sockets.SocketException ) )
					{					
						PhysicsTrace.Trace(TraceEventType.Critical, "SweptBucketsAlgorithm.FireNewData() - Client disconnected, removing from hashtable");
						m_NewDataEventsHashtable.Remove(handler);
					}
				}
			}

			System.Threading.Monitor.Exit(this);

		}

		//Just in case asynchronous callback might need to do something
		// Perhaps all that is needed is an EndInvoke
		
		public void NewDataCallback(System.IAsyncResult result)
		{
			NewDataEventHandler h = null;
			try
			{
				AsyncResult delegateResult = (AsyncResult)result;
				h = (NewDataEventHandler)delegateResult.AsyncDelegate;
				// Rethrows any exception raised by the remote NewData handler. A SocketException
				// here drops that handler from the table.
				h.EndInvoke(delegateResult);
			}
			catch ( Exception e )
			{
				PhysicsTrace.TraceException("SweptBucketsAlgorithm.NewDataCallback()", e);
				// If we were not able to get the handler, we better not try
				// To remove it and just crash/exit
				if ((h == null) || (e is System.Net.Sockets.SocketException ) )
				{					
					PhysicsTrace.Trace(TraceEventType.Critical, "SweptBucketsAlgorithm.NewDataCallback() - Client disconnected, removing from hashtable");
					lock (this) m_NewDataEventsHashtable.Remove(h);
				}
			}
		}

		public void AddTriggerEventHandler(EventHandler handler, Guid guid)
		{
			System.Threading.Monitor.Enter(this);
			if (m_TriggerEventsHashtable == null)
			{
				m_TriggerEventsHashtable = new Hashtable();
			}
			if (!m_TriggerEventsHashtable.ContainsKey(handler))
			{
				m_TriggerEventsHashtable.Add(handler, guid);
				if ( m_TriggerEventsHashtable.Count > 200 ) 
				{
					// We should see this so we know there is a problem
					PhysicsTrace.Trace(TraceEventType.Critical, "SweptBucketsAlgorithm.AddTriggerEventHandler() - Number of event handlers > 200, memory problems possible");
				} 
			}
			System.Threading.Monitor.Exit(this);
		}

		public void RemoveTriggerEventHandler(EventHandler handler, Guid guid)
		{
			System.Threading.Monitor.Enter(this);
			if (m_TriggerEventsHashtable != null)
			{
				m_TriggerEventsHashtable.Remove(handler);
			}
			System.Threading.Monitor.Exit(this);

		}

		/// <summary>
		/// Same rules as FireComplete, for trigger handlers. Here args is typed EventArgs, matching
		/// EventHandler.
		/// </summary>
		public void FireTrigger(object sender, EventArgs args)
		{
			if (m_TriggerEventsHashtable == null)
			{
				return;
			}

			System.Threading.Monitor.Enter(this);

			// In case there are no clients attached
			// client detached during the event jam
			// event argument client disconnect error
			// It is possible that a client TCP connection is reset at any time
			// We can't rely on unsubscribe when the client disconnects

			// Since any of our event invokation might affect the loop counter
			// or produce other undesireable effects,
			// we need to defer invokation until after the enumeration has been completed

			IEnumerator itr = m_TriggerEventsHashtable.Keys.GetEnumerator();
			System.Collections.ArrayList deferred = new System.Collections.ArrayList();
			while (itr.MoveNext())
			{
				deferred.Add(itr.Current);
			}
			itr = deferred.GetEnumerator();

			while (itr.MoveNext())
			{
				EventHandler handler = null;
				try
				{
					handler = (EventHandler)itr.Current;
					Guid guid = (Guid)m_TriggerEventsHashtable[handler];	
					if ((EventFilterLevel == EventFilterLevel.FILTER_LEVEL_ALL) || (guid == m_Inputs.Guid))
					{
						if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(handler.Target))
						{
							// A remote trigger handler is called without waiting; TriggerCallback
							// ends the call.
							handler.BeginInvoke(this, args, new AsyncCallback(TriggerCallback), null);
						}
						else
						{
							handler.Invoke(this, args);
						}
					}
				}
				catch (Exception e)
				{
					PhysicsTrace.TraceException("SweptBucketsAlgorithm.FireTrigger()", e);
					// If we were not able to get the handler, we better not try
					// To remove it and just crash/exit
					if ((handler == null) || (e is System.Net.Sockets.SocketException ) )
					{					
						PhysicsTrace.Trace(TraceEventType.Critical, "SweptBucketsAlgorithm.FireTrigger() - Client disconnected, removing from hashtable");
						m_TriggerEventsHashtable.Remove(handler);
					}
				}
			}

			System.Threading.Monitor.Exit(this);

		}

		//Just in case asynchronous callback might need to do something
		// Perhaps all that is needed is an EndInvoke
		
		public void TriggerCallback(System.IAsyncResult result)
		{
			EventHandler h = null;
			try
			{
				AsyncResult delegateResult = (AsyncResult)result;
				h = (EventHandler)delegateResult.AsyncDelegate;
				h.EndInvoke(delegateResult);
			}
			catch ( Exception e )
			{
				PhysicsTrace.TraceException("SweptBucketsAlgorithm.TriggerCallback()", e);
				// If we were not able to get the handler, we better not try
				// To remove it and just crash/exit
				if ((h == null) || (e is System.Net.Sockets.SocketException ) )
				{					
					PhysicsTrace.Trace(TraceEventType.Critical, "SweptBucketsAlgorithm.TriggerCallback() - Client disconnected, removing from hashtable");
					// Locks this before removal, because the callback runs outside FireTrigger's
					// lock.
					lock (this) m_TriggerEventsHashtable.Remove(h);
				}
			}
		}

		public void AddWaitForTriggerEventHandler(WaitForTriggerEventHandler handler, Guid guid)
		{
			System.Threading.Monitor.Enter(this);
			if (m_WaitForTriggerEventsHashtable == null)
			{
				m_WaitForTriggerEventsHashtable = new Hashtable();
			}
			if (!m_WaitForTriggerEventsHashtable.ContainsKey(handler))
			{
				m_WaitForTriggerEventsHashtable.Add(handler, guid);
				if ( m_WaitForTriggerEventsHashtable.Count > 200 ) 
				{
					// We should see this so we know there is a problem
					PhysicsTrace.Trace(TraceEventType.Critical, "SweptBucketsAlgorithm.AddWaitForTriggerEventHandler() - Number of event handlers > 200, memory problems possible");
				} 
			}
			System.Threading.Monitor.Exit(this);
		}

		public void RemoveWaitForTriggerEventHandler(WaitForTriggerEventHandler handler, Guid guid)
		{
			System.Threading.Monitor.Enter(this);
			if (m_WaitForTriggerEventsHashtable != null)
			{
				m_WaitForTriggerEventsHashtable.Remove(handler);
			}
			System.Threading.Monitor.Exit(this);

		}

		/// <summary>
		/// Same rules as FireComplete, for wait-for-trigger handlers.
		/// </summary>
		public void FireWaitForTrigger(object sender, object args)
		{
			if (m_WaitForTriggerEventsHashtable == null)
			{
				return;
			}

			System.Threading.Monitor.Enter(this);

			// In case there are no clients attached
			// client detached during the event jam
			// event argument client disconnect error
			// It is possible that a client TCP connection is reset at any time
			// We can't rely on unsubscribe when the client disconnects

			// Since any of our event invokation might affect the loop counter
			// or produce other undesireable effects,
			// we need to defer invokation until after the enumeration has been completed

			IEnumerator itr = m_WaitForTriggerEventsHashtable.Keys.GetEnumerator();
			System.Collections.ArrayList deferred = new System.Collections.ArrayList();
			while (itr.MoveNext())
			{
				deferred.Add(itr.Current);
			}
			itr = deferred.GetEnumerator();

			while (itr.MoveNext())
			{
				WaitForTriggerEventHandler handler = null;
				try
				{
					handler = (WaitForTriggerEventHandler)itr.Current;
					Guid guid = (Guid)m_WaitForTriggerEventsHashtable[handler];	
					if ((EventFilterLevel == EventFilterLevel.FILTER_LEVEL_ALL) || (guid == m_Inputs.Guid))
					{
						if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(handler.Target))
						{
							// A remote handler is called without waiting; WaitForTriggerCallback
							// ends the call.
							handler.BeginInvoke(this, args, new AsyncCallback(WaitForTriggerCallback), null);
						}
						else
						{
							handler.Invoke(this, args);
						}
					}
				}
				catch (Exception e)
				{
					PhysicsTrace.TraceException("SweptBucketsAlgorithm.FireWaitForTrigger()", e);
					// If we were not able to get the handler, we better not try
					// To remove it and just crash/exit
					if ((handler == null) || (e is System.Net.Sockets.SocketException ) )
					{					
						PhysicsTrace.Trace(TraceEventType.Critical, "SweptBucketsAlgorithm.FireWaitForTrigger() - Client disconnected, removing from hashtable");
						m_WaitForTriggerEventsHashtable.Remove(handler);
					}
				}
			}

			System.Threading.Monitor.Exit(this);

		}

		//Just in case asynchronous callback might need to do something
		// Perhaps all that is needed is an EndInvoke
		
		public void WaitForTriggerCallback(System.IAsyncResult result)
		{
			WaitForTriggerEventHandler h = null;
			try
			{
				AsyncResult delegateResult = (AsyncResult)result;
				h = (WaitForTriggerEventHandler)delegateResult.AsyncDelegate;
				h.EndInvoke(delegateResult);
			}
			catch ( Exception e )
			{
				PhysicsTrace.TraceException("SweptBucketsAlgorithm.WaitForTriggerCallback()", e);
				// If we were not able to get the handler, we better not try
				// To remove it and just crash/exit
				if ((h == null) || (e is System.Net.Sockets.SocketException ) )
				{					
					PhysicsTrace.Trace(TraceEventType.Critical, "SweptBucketsAlgorithm.WaitForTriggerCallback() - Client disconnected, removing from hashtable");
					// Locks this before removal, because the callback runs outside
					// FireWaitForTrigger's lock.
					lock (this) m_WaitForTriggerEventsHashtable.Remove(h);
				}
			}
		}
	}
}
