using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Remoting.Messaging;
using System.Text;
using Agilent;
using Agilent.Physics;
using Agilent.Physics.Logging;
using Agilent.ObtPhysics;
using Microsoft.Win32;

namespace Agilent.SAPhysics.VersionInformation
{
	/// <summary>
	/// Reports the identification headers of the controller and all detected hardware, or writes
	/// one assembly header. Errors go out with the complete event.
	/// </summary>
	public class VersionInformationAlgorithm : PhysicsAlgorithm, IVersionInformationEventsAlgorithm
	{
		private System.Collections.ArrayList m_HardwareAssemblies;
		private VersionInformationParameters m_Inputs;
		private CompleteEventArgs m_Outputs;
		private System.Collections.Hashtable m_CompleteEventsHashtable;

		
		public VersionInformationAlgorithm(Agilent.Physics.PhysicsServer server)
			: base(server)
		{
			m_HardwareAssemblies = new System.Collections.ArrayList();
			return;
		}

		public override void Execute(Agilent.Physics.IPhysicsParameters parameters)
		{
			try
			{
				// A parameters object of another type leaves m_Inputs null; the switch then throws
				// and the catch below reports it.
				m_Inputs = parameters as VersionInformationParameters;
				// Created before anything that can throw, so the finally block always has an
				// output to attach errors to.
				m_Outputs = new CompleteEventArgs();
				// Cleared so each run reports only what it found, not assemblies from earlier
				// runs.
				m_HardwareAssemblies.Clear();

				switch (m_Inputs.Command)
				{
					case CommandEnum.GET_INFORMATION:		// Get EEPROM information
						AddControllerInfo();

						System.Collections.Generic.IEnumerable<PimObject> collection = 
							HADS.HardwareFactory.Instance.HardwareManager.GetAllHardware(); // get all detected hardware
						foreach(PimObject pimObj in collection)
						{
							IPimDiagAccess pimDiagAccessObj = pimObj as IPimDiagAccess;
							if (pimDiagAccessObj != null)
							{
								ReadAssembly(pimDiagAccessObj);
							}
						}
						break;

					case CommandEnum.UPDATE_ASSEMBLY:		// Update EEPROM
						AssemblyEepromHeader head = m_Inputs.UpdatedAssembly.IdentificationInformation;
						// The first comma-separated field is the hardware id, and it picks the
						// target device.
						String[] split = head.HeaderString.Split(',');
						if ( IsUsbMpa(split[0]) )
						{
							IPimDiagAccess mpa = HADS.HardwareFactory.Instance.HardwareManager.Mpa as IPimDiagAccess;
							WriteAssembly(mpa, head.HeaderString);
						}
						else
						{
							// The receiver is tried only when writing through the source fails; a
							// null device also counts as a failure inside WriteAssembly.
							IPimDiagAccess pimDiagAccessObj = HADS.HardwareFactory.Instance.HardwareManager.GetSource() as IPimDiagAccess; // Try to find our access
							if ( !WriteAssembly(pimDiagAccessObj, head.HeaderString) )
							{
								pimDiagAccessObj = HADS.HardwareFactory.Instance.HardwareManager.GetReceiver() as IPimDiagAccess; // Try to find our access
								if ( !WriteAssembly(pimDiagAccessObj, head.HeaderString) )
								{
									ErrorUtil.InsertAndTraceError(this, ReportEnumType.REPORT_ERROR, null, "Invalid hardware ID");
								}
							}
						}

						// error means PimDiagAccessObj not found, done

						break;
				}

				// Skipped on exception, which leaves the result with an empty assembly array.
				m_Outputs.SetHardwareAssemblies(m_HardwareAssemblies);
			}
			catch (Exception ex)
			{
				ErrorUtil.InsertAndTraceException(this, ReportEnumType.REPORT_EXCEPTION, null, ex);
			}
			finally  // must always fire data record
			{
				m_Outputs.setInformation(RetrieveErrorInfo());  //collectded error information for diagnostics
			}
		}

		public override void FireComplete()
		{
			FireComplete(this, m_Outputs);
		}

		// private methods
		// All operate on m_HardwareAssemblies

		private void AddControllerInfo() // Create a fake assembly for the controller
		{
			PciBusLocation loc = new PciBusLocation();
			loc.Instance = 0;
			loc.DeviceName = "PXIe Controller";

			HardwareAssembly asm = new HardwareAssembly();
			AssemblyEepromHeader head = new AssemblyEepromHeader();
			head.HeaderString = MakeControllerHeaderString();
			asm.LocationInformation = loc;
			asm.IdentificationInformation = head;
			m_HardwareAssemblies.Add(asm);
		}

		private string MakeControllerHeaderString() // Fake controller assembly header string
		{		
			StringBuilder tbuild = new StringBuilder();
			string info3 = "";
			string info4 = "";
			string mxa_fw = "0";
			string info6 = "";
			string deviceName = "PXIe Controller";	// info7
			string id_mfr = "174";				// info9
			
			// Registry setting is only for Visualization and Automation systems reporting invalid BIOS.SVID.
			string controller_model = GetControllerBiosRegistrySetting("SystemProductName");
			// The registry reader returns an empty string, never null, when the key or value is
			// missing.
			if ( controller_model.Contains("8135") )
			{
				controller_model = "PXIe-8135";
			}
			string serial_number = "";

			// Builds nine fields to match a real header, e.g. "174,0,PXIe-8135,,,,PXIe
			// Controller,-,-".
			tbuild.Append(id_mfr);
			tbuild.Append(",");
			tbuild.Append(mxa_fw);
			tbuild.Append(",");
			tbuild.Append(controller_model);
			tbuild.Append(",");
			tbuild.Append(info3);
			tbuild.Append(",");
			tbuild.Append(serial_number);
			tbuild.Append(",");
			tbuild.Append(info6);
			tbuild.Append(",");
			tbuild.Append(deviceName);
			tbuild.Append(",");
			tbuild.Append("-");
			tbuild.Append(",");
			tbuild.Append("-");
			
			return tbuild.ToString();
		}

		private string GetControllerBiosRegistrySetting( string setting )  // only needed for legacy controller SVID
		{
			try
			{
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
				{
					if (key != null)
					{
						// A non-string value makes the cast below throw, and the catch turns that
						// into an empty string too.
						Object o = key.GetValue(setting, "");
						if (o != null)
						{
							return (string)o;
						}
					}
				}
			}
			catch
			{
			}
			return "";
		}

		private void ReadAssembly(IPimDiagAccess PimAccess)
		{
			// determine the assembly location type (USB MPA or PXI)

			AssemblyLocation loc = null;
			String[] headers;
			// Instance is the header's index in this array, so instances follow the device's
			// header order.
			PimAccess.GetAssemblyHeader(out headers);

			for (int i = 0; i < headers.Length; i++)
			{
				string devName = PimAccess.AssemblyHeaderName;			
				String[] split = headers[i].Split(',');

				if ( IsUsbMpa(split[0]) )
				{
					UsbLocation usb = new UsbLocation();
					usb.DeviceName = devName;
					usb.Instance = i;
					loc = usb;
				}
				else
				{
					SerialBusLocation pxi = new SerialBusLocation();
					int subAddress;
					// A non-numeric id, including one from an empty header, leaves subAddress at
					// 0.
					Int32.TryParse(split[0], out subAddress);
					pxi.SubAddress = subAddress;
					loc = pxi;
				}

				// add header

				AssemblyEepromHeader head = new AssemblyEepromHeader();

				if (headers[i].Length > 0)
				{
					head.HeaderString = headers[i];
				}
				else	// We must fake it for now since the assembly types are not permanently set in the EEPROM
				{
					StringBuilder tbuild = new StringBuilder();
					// Example: devName "X" gives "-,-,-,-,-,-,X_0,-,-", which has nine fields like
					// a real header.
					tbuild.Append("-,-,-,-,-,-,");	// first 6 fields in a real header are fixed
					tbuild.Append(devName);	// use assembly device name (MxE assemblies)
					tbuild.Append("_");
					tbuild.Append("0");		// Temporary
					tbuild.Append(",-,-"); //last two fields in a real header
					head.HeaderString = tbuild.ToString();
				}

				// add

				if (loc != null)
				{
					HardwareAssembly asm = new HardwareAssembly();
					asm.LocationInformation = loc;
					asm.IdentificationInformation = head;
					m_HardwareAssemblies.Add(asm);
				}
			}
		}

		private bool WriteAssembly(IPimDiagAccess device, String header)
		{
			try
			{
				// A device that is not open is only reported; the write is still attempted.
				if (!device.IsOpen)
				{
					ErrorUtil.InsertAndTraceError(this, ReportEnumType.REPORT_MAJOR_ERROR, null, "Assembly not open for update");
				}
				// Any exception, including one from a null device, is reported and returns false
				// so the caller can try another device.
				return device.SetAssemblyHeader(header);
			}
			catch (Exception ex)
			{
				ErrorUtil.InsertAndTraceException(this, ReportEnumType.REPORT_EXCEPTION, null, ex);
			}

			return false;
		}

		private bool IsUsbMpa(string hwID)
		{
			int id;
			if ( !Int32.TryParse(hwID, out id) )
			{
				return false;
			}
			// Only ids 98 and 99 count as USB MPA; an empty or non-numeric id never does.
			return (id == 98) || (id == 99);
		}


		// Boilerplate event handling
		// Same for all algorithms

		public void AddCompleteEventHandler(CompleteHandler handler, Guid guid)
		{
			System.Threading.Monitor.Enter(this);
			if (m_CompleteEventsHashtable == null)
			{
				m_CompleteEventsHashtable = new System.Collections.Hashtable();
			}
			// The table is keyed by handler, so adding the same handler again keeps its first
			// Guid.
			if (!m_CompleteEventsHashtable.ContainsKey(handler))
			{
				m_CompleteEventsHashtable.Add(handler, guid);

				// More than 200 subscribers is only traced; the handler is still kept.
				if ( m_CompleteEventsHashtable.Count > 200 ) 
				{
					PhysicsTrace.Trace(TraceEventType.Critical, "VersionInformationAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
				} 
			}
			System.Threading.Monitor.Exit(this);
		}

		public void RemoveCompleteEventHandler(CompleteHandler handler, Guid guid)
		{
			System.Threading.Monitor.Enter(this);
			if (m_CompleteEventsHashtable != null)
			{
				m_CompleteEventsHashtable.Remove(handler);
			}
			System.Threading.Monitor.Exit(this);

		}

		public void FireComplete(object sender, object args)
		{
			// Checked before locking, because with no table nobody has subscribed and there is no
			// one to notify.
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
			// Monitor is reentrant, so a handler that unsubscribes on this thread would change the
			// table during enumeration. The keys are snapshotted first for that reason.
			System.Collections.ArrayList deferred = new System.Collections.ArrayList();
			while (itr.MoveNext())
			{
				deferred.Add(itr.Current);
			}
			itr = deferred.GetEnumerator();

			while (itr.MoveNext())
			{
				CompleteHandler handler = null;
				try
				{
					handler = (CompleteHandler)itr.Current;
					Guid guid = (Guid)m_CompleteEventsHashtable[handler];	
					// Unless filtering is off, only handlers registered with this request's Guid
					// are called.
					if ((EventFilterLevel == EventFilterLevel.FILTER_LEVEL_ALL) || (guid == m_Inputs.Guid))
					{
						// Remote proxies are called asynchronously so an unreachable client cannot
						// hold the lock. Local handlers run synchronously.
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
					PhysicsTrace.TraceException("VersionInformationAlgorithm.FireComplete()", e);
					// If we were not able to get the handler, we better not try
					// To remove it and just crash/exit
					if ((handler == null) || (e is System.Net.Sockets.SocketException ) )
					{					
						PhysicsTrace.Trace(TraceEventType.Critical, "VersionInformationAlgorithm.FireComplete() - Client disconnected, removing from hashtable");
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
			CompleteHandler h = null;
			try
			{
				AsyncResult delegateResult = (AsyncResult)result;
				h = (CompleteHandler)delegateResult.AsyncDelegate;
				// EndInvoke completes the asynchronous call and rethrows any failure of the remote
				// handler here.
				h.EndInvoke(delegateResult);
			}
			catch ( Exception e )
			{
				PhysicsTrace.TraceException("VersionInformationAlgorithm.CompleteCallback()", e);
				// If we were not able to get the handler, we better not try
				// To remove it and just crash/exit
				if ((h == null) || (e is System.Net.Sockets.SocketException ) )
				{					
					PhysicsTrace.Trace(TraceEventType.Critical, "VersionInformationAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");
					// Uses the same lock as subscribe, unsubscribe and FireComplete, since this
					// callback runs on another thread.
					lock (this)
					{
						m_CompleteEventsHashtable.Remove(h);
					}
				}
			}
		}
	}
}
