/*
 * Serves analog test point requests. At construction it gathers every test point exposed by
 * hardware modules implementing IPimDiagAccess into a dictionary keyed by module prefix and test
 * point name. Execute then either lists those names or measures one selected test point through
 * the module that owns it. Results and recorded errors go into a CompleteEventArgs, which
 * FireComplete delivers to registered completion handlers; these are stored by delegate with the
 * client Guid and can be filtered to the requesting client. Remote handlers are invoked
 * asynchronously and removed after a socket failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;

using Agilent.Physics;
using Agilent.Physics.Logging;

using Agilent.SAPhysics;

using Agilent.ObtPhysics;


namespace Agilent.SAPhysics.AnalogDebug
{
	public class AnalogDebugAlgorithm : PhysicsAlgorithm, IAnalogDebugEventsAlgorithm
	{
		private AnalogDebugParameters m_Inputs;
		private CompleteEventArgs m_Outputs;
        /// <summary>
        /// Filled only in the constructor, so the listed names reflect the hardware present when
        /// this object was built.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, double> m_AllTestPoints;
        private Hashtable m_CompleteEventsHashtable;
        

			
		public AnalogDebugAlgorithm(PhysicsServer server) : 
			base (server) 
		{
            m_AllTestPoints = new Dictionary<string, double>();
            // Runs during construction, so an exception from hardware enumeration, or a duplicate
            // name rejected by Dictionary.Add, escapes the constructor.
            FindAllTestpoints();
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
				m_Inputs = parameters as AnalogDebugParameters; 
				m_Outputs = new CompleteEventArgs();
				//---------------------------
				
                switch (m_Inputs.Command)
                {
                    case CommandEnum.MeasureTestpoint:
                        double t = 0.0;
                        string mod = "";
                        // Resolves the selected test point name to its owning module and returns
                        // in mod the name that module expects for the measurement.
                        IPimDiagAccess accessModule = HADS.HardwareFactory.Instance.HardwareManager.GetSupportModule(m_Inputs.SelectedTestpoint,out mod) as IPimDiagAccess;
                        if (accessModule !=null)
                        {
                            t = accessModule.MeasureTestPoint(mod);
                          
                        }
                        else
                        {
                            // When no module is found the read value stays 0.0.
                            string m = "AnalogDebugAlgorithm.Execute() - Unknown ABus node: " + m_Inputs.SelectedTestpoint;
                            ErrorUtil.InsertAndTraceError(this, Agilent.Physics.ReportEnumType.MeasurementImplementationError, null, m);
                        }


                        m_Outputs.SetTestpointReadValue(t);

                        break;
                    case CommandEnum.GetTestpointList:
                        // Only the names are returned; the stored values are not used here.
                        m_Outputs.SetTestpointList(m_AllTestPoints.Keys.ToArray());
                        break;

                        
                }
				
				
			}
			catch(Exception ex)
			{
				
				ErrorUtil.InsertAndTraceException(this, Agilent.Physics.ReportEnumType.MeasurementImplementationError, null, ex);
			}
			finally
			{
				//---------------------------

				m_Outputs.setInformation(RetrieveErrorInfo());
			}
		}
		public override void FireComplete() 
		{
			FireComplete(this, m_Outputs);			
		}

        /// <summary>
        /// Create a list of all testpoints
        /// </summary>
        private void FindAllTestpoints()
        {
            HardwareManager manager = HADS.HardwareFactory.Instance.HardwareManager;
            List<PimObject> hardwareList = manager.GetAllHardware().ToList();

            foreach (PimObject module in hardwareList)
            {
                //find prefix
                IPimDiagAccess accessModule = module as IPimDiagAccess;
                if (accessModule != null)
                {
                    string prefix = manager.GetPrefix(module);

                    foreach (KeyValuePair<string, double> pair in accessModule.GetAllTestPoints())
                    {
                        // The key is prefix, underscore and test point name, e.g. prefix "A1" with
                        // test point "V5" gives "A1_V5".
                        m_AllTestPoints.Add(string.Format("{0}{1}{2}", prefix, "_", pair.Key), pair.Value);
                    }
                }
            }
        }
        
       
		// ---------------------------
		// Analog Debug Complete Event Routines
		// ---------------------------
	    public void AddCompleteEventHandler(CompleteHandler handler, Guid guid)
		{
			lock (this) 
			{
				if (m_CompleteEventsHashtable == null) 
				{
					m_CompleteEventsHashtable = new Hashtable();
				}
				if (!m_CompleteEventsHashtable.ContainsKey(handler)) 
				{
					// A handler already registered keeps its first Guid; registering it again does
					// nothing.
					m_CompleteEventsHashtable.Add(handler, guid);

					//Note: The following code is controversial,
					//but there is an issue if the user opens and close a communication
					//session multiple times without closing the PSA algorithm
					//We don't know the exact number that should be used as threshold,
					//but I think a number that is later than 200 is more appropritate;
					//In the real world, I don't think the number of clients would exceed 20.


					if (m_CompleteEventsHashtable.Count > 200) 
					{
						PhysicsTrace.Trace(TraceEventType.Critical, "AnalogDebugAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible" );
					 
					}
				}	
			}
		}
		public void RemoveCompleteEventHandler(CompleteHandler handler, Guid guid)
		{
			lock(this)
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
			if (m_CompleteEventsHashtable == null) 
			{
				return;
			}			
			lock (this) 
			{
				

				// Keys are copied first, so that removing a handler inside the loop does not break
				// enumeration of the hashtable.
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
					CompleteHandler handler = null;

					try
					{
						handler = (CompleteHandler)eventHandlerEnum.Current;

						Guid guid = (Guid)m_CompleteEventsHashtable[handler];

						// Delivers to all handlers at AllClients level, otherwise only to those
						// registered with the Guid of the last Execute's parameters.
						if ((this.EventFilterLevel == EventFilterLevel.AllClients) || (guid == m_Inputs.Guid))
						{

							// Remote clients are called via BeginInvoke with CompleteCallback;
							// local handlers run synchronously under the lock.
							if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(handler.Target)) 
							{						
								handler.BeginInvoke (this, args, new AsyncCallback (CompleteCallback), null);
							} 
							else 
							{
								//This section only occurs when using a local client and algorithm
								handler(this, args);
							}					
						}
					}
					catch(Exception ex)
					{
						PhysicsTrace.TraceException("AnalogDebugAlgorithm.FireComplete()", ex);

						// Only socket failures, or a failed cast, remove the handler; other
						// exceptions leave it registered.
						if ((handler == null) || (ex is SocketException))
						{
							PhysicsTrace.Trace(TraceEventType.Critical, "AnalogDebugAlgorithm.FireComplete() - Client disconnected, removing from hashtable");

							// disconnection was detected, remove this sink
							m_CompleteEventsHashtable.Remove(handler);
						}
					}
				}
			} 
		}
		public void CompleteCallback(IAsyncResult result) 
		{
			CompleteHandler complete = null;
			try 
			{
				System.Runtime.Remoting.Messaging.AsyncResult ar = (System.Runtime.Remoting.Messaging.AsyncResult) result;
				
				complete = (CompleteHandler) ar.AsyncDelegate;
				// EndInvoke rethrows the remote call's exception, so a lost connection is caught
				// below and the handler is removed under the lock.
				complete.EndInvoke(ar);					
			} 
			catch (Exception ex) 
			{
				PhysicsTrace.TraceException("AnalogDebugAlgorithm.CompleteCallback()", ex);

				if ((complete == null) || (ex is SocketException))
				{
					PhysicsTrace.Trace(TraceEventType.Critical, "AnalogDebugAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");

					// disconnection was detected, remove this sink
					lock (this)
					{
						m_CompleteEventsHashtable.Remove(complete);
					}
				}
			}
		}
	}
}
