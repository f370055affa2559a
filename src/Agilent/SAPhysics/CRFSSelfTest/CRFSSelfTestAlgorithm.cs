/*
 * Answers the self-test request without running a test: Execute stores the request, traces that
 * execution is unsupported, and marks the result as failed only if an exception was caught. The
 * constructor asks the server for a play algorithm for internal use. Complete-event registration
 * and dispatch follow the same pattern as the play algorithm: a lock-guarded hashtable of handlers
 * filtered by the request Guid, with remoting proxies called asynchronously. The builder caches
 * one instance for requests and builds a new one for internal use.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using Agilent.Physics;
using Agilent.Physics.Logging;

namespace Agilent.SAPhysics.CRFSSelfTest
{
	/// <summary>
	/// Self test of the CRF source; execution is not supported.
	/// </summary>
	public class CRFSSelfTestAlgorithm : PhysicsAlgorithm, ICRFSSelfTestEventsAlgorithm
	{
		private CRFSPlay.CRFSPlayAlgorithm m_CRFSPlayAlgorithm;
		private CRFSSelfTestParameters m_Inputs;
		private CompleteEventArgs m_Outputs;
		private Hashtable m_CompleteEventsHashtable;

		public CRFSSelfTestAlgorithm(PhysicsServer server)
			: base(server)
		{
			// On a new instance the field is still null, so each construction asks the server for
			// a play algorithm by request name.
			if (m_CRFSPlayAlgorithm == null)
			{
				m_CRFSPlayAlgorithm = (CRFSPlay.CRFSPlayAlgorithm)server.InitializeAlgorithmForInternalUse("CRFSPlay");
			}
		}

		/// <summary>
		/// Requests that this algorithm run without other algorithms executing alongside it.
		/// </summary>
		public override bool ExclusiveExecution
		{
			get { return true; }
		}

		/// <summary>
		/// A null or mismatched request yields a null m_Inputs without an exception, so testFailed
		/// stays false. The finally block always records the fail flag and the error info.
		/// </summary>
		public override void Execute(IPhysicsParameters parameters)
		{
			bool testFailed = false;
			try
			{
				m_Inputs = parameters as CRFSSelfTestParameters;
				m_Outputs = new CompleteEventArgs();
				PhysicsTrace.Trace(TraceEventType.Error, this.ToString() + ".Execute - unsupported");
			}
			catch (Exception ex)
			{
				ErrorUtil.InsertAndTraceException(this, ReportEnumType.ExecutionError, null, ex);
				testFailed = true;
			}
			finally
			{
				m_Outputs.SetIsTestFail(testFailed);
				m_Outputs.setInformation(RetrieveErrorInfo());
			}
		}

		public override void FireComplete()
		{
			FireComplete(this, m_Outputs);
		}

		/// <summary>
		/// A handler that is already registered is ignored; past 200 entries a warning is traced,
		/// but the handler is still added.
		/// </summary>
		public void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid)
		{
			Monitor.Enter(this);
			if (m_CompleteEventsHashtable == null)
			{
				m_CompleteEventsHashtable = new Hashtable();
			}
			if (!m_CompleteEventsHashtable.ContainsKey(handler))
			{
				m_CompleteEventsHashtable.Add(handler, guid);
				if (m_CompleteEventsHashtable.Count > 200)
				{
					PhysicsTrace.Trace(TraceEventType.Critical, "CRFSSelfTestAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
				}
			}
			Monitor.Exit(this);
		}

		/// <summary>
		/// Removes by handler alone; the guid argument takes no part.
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
		/// Dispatches over a copy of the keys, filters by Guid unless the filter level is None, and
		/// drops a failing handler only when it is null or a SocketException occurred.
		/// </summary>
		public void FireComplete(object sender, object args)
		{
			if (m_CompleteEventsHashtable == null)
			{
				return;
			}
			Monitor.Enter(this);
			IEnumerator enumerator = m_CompleteEventsHashtable.Keys.GetEnumerator();
			ArrayList handlers = new ArrayList();
			while (enumerator.MoveNext())
			{
				handlers.Add(enumerator.Current);
			}
			enumerator = handlers.GetEnumerator();
			while (enumerator.MoveNext())
			{
				CompleteEventHandler handler = null;
				try
				{
					handler = (CompleteEventHandler)enumerator.Current;
					Guid guid = (Guid)m_CompleteEventsHashtable[handler];
					if (EventFilterLevel == EventFilterLevel.None || guid == m_Inputs.Guid)
					{
						if (RemotingServices.IsTransparentProxy(handler.Target))
						{
							handler.BeginInvoke(this, args, new AsyncCallback(CompleteCallback), null);
						}
						else
						{
							handler(this, args);
						}
					}
				}
				catch (Exception ex)
				{
					PhysicsTrace.TraceException("CRFSSelfTestAlgorithm.FireComplete()", ex);
					if (handler == null || ex is SocketException)
					{
						PhysicsTrace.Trace(TraceEventType.Critical, "CRFSSelfTestAlgorithm.FireComplete() - Client disconnected, removing from hashtable");
						m_CompleteEventsHashtable.Remove(handler);
					}
				}
			}
			Monitor.Exit(this);
		}

		/// <summary>
		/// Ends an asynchronous proxy call and, on a socket error, removes the handler under the
		/// same monitor used elsewhere.
		/// </summary>
		public void CompleteCallback(IAsyncResult result)
		{
			CompleteEventHandler handler = null;
			try
			{
				AsyncResult asyncResult = (AsyncResult)result;
				handler = (CompleteEventHandler)asyncResult.AsyncDelegate;
				handler.EndInvoke(asyncResult);
			}
			catch (Exception ex)
			{
				PhysicsTrace.TraceException("CRFSSelfTestAlgorithm.CompleteCallback()", ex);
				if (handler == null || ex is SocketException)
				{
					PhysicsTrace.Trace(TraceEventType.Critical, "CRFSSelfTestAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");
					lock (this)
					{
						m_CompleteEventsHashtable.Remove(handler);
					}
				}
			}
		}
	}

	[Request("CRFSSelfTest")]
	public class CRFSSelfTestAlgorithmBuilder : PhysicsAlgorithmBuilder
	{
		protected IPhysicsAlgorithm m_Algorithm;

		public CRFSSelfTestAlgorithmBuilder()
		{
			m_Algorithm = null;
		}

		/// <summary>
		/// Caches one instance per builder, shared by all requests.
		/// </summary>
		public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
		{
			if (m_Algorithm == null)
			{
				m_Algorithm = new CRFSSelfTestAlgorithm(server);
			}
			return m_Algorithm;
		}

		/// <summary>
		/// Always builds a new instance; args takes no part.
		/// </summary>
		public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args)
		{
			return new CRFSSelfTestAlgorithm(server);
		}
	}
}
