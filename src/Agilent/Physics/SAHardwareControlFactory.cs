/*
 * Builds the instrument's hardware stack and serves as a single shared entry point to it. Instance
 * returns the one factory, and its constructor collects the HADS hardware factory, resource
 * manager, memory manager, capture manager and error builder singletons. Construct must run before
 * HardwareManager, HardwareVerified or AlgorithmBuilders return anything useful. It builds the
 * hardware, binds its dependencies, binds the capture manager to the built HardwareManager,
 * initialises, and registers algorithm builders found by reflection, while timing the whole
 * sequence into ConstructionTime.
 */
using System;
using Agilent.Physics;
using System.Collections;
using System.Reflection;
using System.Management;
using System.Text;
using Agilent.Physics.Logging;
using Agilent.Physics.Timing;

namespace Agilent.Physics
{
	public class SAHardwareControlFactory
	{
		/// <summary>
		/// Volatile, so the double-checked lock in Instance never hands out a reference before the
		/// constructor has finished.
		/// </summary>
		private static volatile SAHardwareControlFactory m_Instance = null;
		private HADS.HardwareFactory m_HardwareFactory = null;
		private HADS.ResourceManager m_ResourceManager;
  		private MemoryManager m_MemoryManager = null;
		private HADS.CaptureManager m_CaptureManager = null;
		private HadsErrorBuilder m_HadsErrorBuilder = null;
		/// <summary>
		/// Null until Construct runs; each Construct call replaces it with a new table keyed by
		/// request name.
		/// </summary>
		private Hashtable m_AlgorithmBuilders = null;

		// Class Instance property
		public static SAHardwareControlFactory Instance
		{
			get
			{  
				if(m_Instance == null)
				{
					lock (m_SyncRoot)
					{    
						// Checked again inside the lock, so that when threads race past the first
						// check, only one of them creates the instance.
						if(m_Instance == null)
						{
							m_Instance = new SAHardwareControlFactory();
						}
					}
				}
				return m_Instance; 
			}  
		}

		// Class must be instantiated through 'Instance' property
		private SAHardwareControlFactory()
		{
			// HardwareFactory is singleton -- don't create a new one
			m_HardwareFactory = HADS.HardwareFactory.Instance;
			m_ResourceManager = HADS.ResourceManager.Instance;
			m_MemoryManager = MemoryManager.Instance;
			m_CaptureManager = HADS.CaptureManager.Instance;
			m_HadsErrorBuilder = HadsErrorBuilder.Instance;
			m_CodeTimer = new CodeTimer();

			// intialize static things
			SAHardwareControlFactory.m_ConstructionTime = 0;
		}


		public Agilent.ObtPhysics.HardwareManager HardwareManager
		{
			get
			{
				return m_HardwareFactory.HardwareManager;
			}
		}


		public Hashtable AlgorithmBuilders
		{
			get { return m_AlgorithmBuilders; }
		}

		public string ConstructionErrors 
		{ 
			get
			{
				PhysicsInformation[] infos = m_HadsErrorBuilder.ConstructionErrors;
				StringBuilder sb = new StringBuilder();
				// Each error is appended as "text - optional text, ", leaving a trailing
				// separator; with no errors the result is an empty string.
				foreach(PhysicsInformation info in infos)
				{
					sb.Append(info.Text.ToString());
					sb.Append(" - ");
					sb.Append(info.OptionalText.ToString());
					sb.Append(", ");		
				}
				return sb.ToString();
			}
		}


		// whether the hardware has been verified or not
		public bool HardwareVerified { get { 
			  bool verified = false;
				
			  // Reports false before Construct has produced a HardwareManager.
			  if (m_HardwareFactory != null && m_HardwareFactory.HardwareManager != null) {
				  verified = m_HardwareFactory.HardwareManager.HardwareVerified;
			  }
			  return verified;
			} 
		}

		public static double ConstructionTime 
		{ get { return m_ConstructionTime; } }

		public static int DebugLevel
		{
			get { return PhysicsTrace.ConvertTraceLevelToInt(PhysicsTrace.TraceLevel); }
			// Reading Instance here creates the singleton if it does not exist yet; the level
			// reaches the hardware manager only when one has already been built.
			set 
			{ 
				System.Diagnostics.SourceLevels traceLevel = PhysicsTrace.ConvertIntToTraceLevel(value);
				PhysicsTrace.TraceLevel = traceLevel;
                if (SAHardwareControlFactory.Instance.HardwareManager != null)
                {
                    // set the PimTraceLevel in the hardware manager.
                    SAHardwareControlFactory.Instance.HardwareManager.SetPimTraceLevel(traceLevel);
                }
			}
		}

		public void Construct(string path, string instrumentModel, string configName, string[] options, int debugLevel)
		{
			m_CodeTimer.Start();
			try
			{
				// Construction mode is switched on and old errors are cleared before building, so
				// only errors from this build are collected; finally switches it off and records
				// the elapsed time even when a step throws.
				m_HadsErrorBuilder.ConstructionMode = true;
				m_HadsErrorBuilder.ClearConstructionErrors();
				m_AlgorithmBuilders = new Hashtable();

                SAHardwareControlFactory.DebugLevel = debugLevel;

				// instantiate, construct, and register hardware
				m_HardwareFactory.Build(path, instrumentModel, configName, options, debugLevel);
				// set dependencies on HardwareManager
				m_HardwareFactory.Bind();
				// set dependencies for CaptureManager
				m_CaptureManager.Bind(m_HardwareFactory.HardwareManager);
				//Misc. DLL initialization
				m_HardwareFactory.Init();

				// instantiate algorithm classes through reflection
				AddAlgorithmBuilders(Assembly.GetExecutingAssembly());
				PostConstructionErrors();
			}
			finally
			{
				m_HadsErrorBuilder.ConstructionMode = false;
				m_ConstructionTime = m_CodeTimer.Stop();
			}
		}

		public void Construct(string path, string instrumentModel, string configName, string[] options, 
			string serialnumber, System.Collections.Generic.List<ConstructionSpecifier> TRXAddress, int debugLevel)
		{
			m_CodeTimer.Start();
			try
			{
				m_HadsErrorBuilder.ConstructionMode = true;
				m_HadsErrorBuilder.ClearConstructionErrors();
				m_AlgorithmBuilders = new Hashtable();

				SAHardwareControlFactory.DebugLevel = debugLevel;

				// instantiate, construct, and register hardware
				m_HardwareFactory.Build(path, instrumentModel, configName, options, TRXAddress, debugLevel);
				// set dependencies on HardwareManager
				m_HardwareFactory.Bind();
				// set dependencies for CaptureManager
				m_CaptureManager.Bind(m_HardwareFactory.HardwareManager);
				//Misc. DLL initialization
				m_HardwareFactory.Init();

				// instantiate algorithm classes through reflection
				AddAlgorithmBuilders(Assembly.GetExecutingAssembly());
				PostConstructionErrors();
			}
			finally
			{
				m_HadsErrorBuilder.ConstructionMode = false;
				m_ConstructionTime = m_CodeTimer.Stop();
			}
		}

		public void Shutdown()
		{
			// Polls every 100 ms with no upper limit before shutting the hardware factory down.
			while(Agilent.ObtPhysics.HardwareManager.DeferShutdown) // critical section between Power state change and shutdown
				System.Threading.Thread.Sleep(100);
			m_HardwareFactory.Shutdown();
		}

		private void AddAlgorithmBuilders(Assembly assembly)
		{
			foreach(Type type in assembly.GetExportedTypes())
			{
				// Only public concrete subclasses of PhysicsAlgorithmBuilder are taken, and the
				// first constructor is invoked with no arguments, so it has to be parameterless.
				if( type.IsSubclassOf( typeof(PhysicsAlgorithmBuilder) ) && (!type.IsAbstract))
				{
					PhysicsAlgorithmBuilder builder = 
						(PhysicsAlgorithmBuilder) type.GetConstructors()[0].Invoke(new object[0] );

					// get request name
					RequestAttribute request = (RequestAttribute)
						System.Attribute.GetCustomAttribute(type, typeof(RequestAttribute));
					// A builder type without RequestAttribute makes request null, and this line
					// then throws, which aborts Construct.
					string requestName = request.Name;

					// add to preference table
					m_AlgorithmBuilders.Add( requestName, builder );
				}
			}
		}

		private void PostConstructionErrors()
		{

		}

		private static Object m_SyncRoot = new Object();

		#region external code timer
		/// <summary>
		/// Reset to 0 by the constructor and overwritten at the end of each Construct call.
		/// </summary>
		static double m_ConstructionTime;

		// external timer
		CodeTimer m_CodeTimer;
		#endregion
	}
}
