/*
 * Plays a list of time steps on the CRF source and reports completion to registered listeners.
 * Execute runs Setup, then Arm, then CompleteAcquisition. Setup stores the request in m_Inputs,
 * reprograms the chassis sync route only when it differs from the last one applied, validates and
 * rewrites the steps, and then initiates and sets up signal generation. Arm starts playback, and
 * CompleteAcquisition cleans up and fills m_Outputs. LockedPreviewSettings returns per-step settle
 * times without playing anything. Complete events go to handlers kept in a lock-guarded hashtable,
 * and the builder hands out one shared instance for requests and a fresh one for internal use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using Agilent.ObtPhysics;
using Agilent.Physics;
using Agilent.Physics.Logging;
using Agilent.SAPhysics.ResourceLock;
using HADS;
using HADS.SigGen;

namespace Agilent.SAPhysics.CRFSPlay
{
	/// <summary>
	/// Plays a list of time steps on the CRF source.
	/// </summary>
	public class CRFSPlayAlgorithm : PhysicsAlgorithm, ICRFSPlayEventsAlgorithm, ICRFSPlayAlgorithm
	{
		private ResourceManager m_ResourceManager;
		private CRFSPlayParameters m_Inputs;
		private CompleteEventArgs m_Outputs;
		private IPimSource m_source;
		private PimChassis m_Chassis;
		/// <summary>
		/// Last sync route applied to the chassis; each new request is compared against it so the
		/// chassis is reprogrammed only on a change.
		/// </summary>
		private SyncConfig m_CurrentSyncRoute;
		/// <summary>
		/// Copy of the module list last applied; it is set to null when chassis setup fails so the
		/// next comparison reports a change and retries.
		/// </summary>
		private int[] m_CurrentSyncRouteConnectedModules;
		private SyncRouteGroup m_CurrentSyncRouteGroup;
		/// <summary>
		/// Maps each complete-event handler to the Guid it registered with; it is created on the
		/// first add, and every access takes the monitor on this instance.
		/// </summary>
		private Hashtable m_CompleteEventsHashtable;

		public CRFSPlayAlgorithm(PhysicsServer server, ResourceManager resourceManager)
			: base(server)
		{
			m_ResourceManager = resourceManager;
			m_source = HardwareFactory.Instance.HardwareManager.GetSource();
			m_Chassis = (PimChassis)HardwareFactory.Instance.HardwareManager.GetHardware(HwDeploymentType.Chassis);
		}

		protected override EventArgs LockedPreviewSettings(IPhysicsParameters parameters)
		{
			// With no source, the settle times are zeros, one per step (three steps give {0,0,0}).
			// Any exception, including a trigger conflict thrown by CheckResourceIsAvailable or a
			// null request, is logged, and the outputs are returned without settle times.
			CRFSPlayParameters inputs = parameters as CRFSPlayParameters;
			CompleteEventArgs outputs = new CompleteEventArgs();
			try
			{
				float[] settleTimes = null;
				if (m_source != null)
				{
					CheckResourceIsAvailable(inputs);
					m_source.PreviewStepSettleTimes(inputs, out settleTimes);
				}
				else
				{
					settleTimes = new float[inputs.TimeStepData.Count];
				}
				outputs.SetSourceSettleTime(settleTimes);
			}
			catch (Exception ex)
			{
				ErrorUtil.InsertAndTraceException(this, ReportEnumType.ExecutionError, null, ex);
			}
			return outputs;
		}

		public override void Execute(IPhysicsParameters parameters)
		{
			if (HardwareFactory.Instance.HardwareManager.PimLedControl != null)
			{
				HardwareFactory.Instance.HardwareManager.PimLedControl.SetPhysicsAccessLed();
			}
			// Setup returns 0 after it has already cleaned up, so Arm and CompleteAcquisition are
			// skipped; transaction id 1 is non-zero, so Arm really starts generation.
			if (Setup(parameters) == 0)
			{
				return;
			}
			Arm(1);
			CompleteAcquisition(parameters, 1);
		}

		/// <summary>
		/// When the route, the group or the module list differs from what was last recorded, this
		/// records the requested values and returns true. A null module list in the request always
		/// counts as different, so such requests reprogram the chassis on every Setup.
		/// </summary>
		private bool SyncChassisSettingChanged()
		{
			bool changed = false;
			if (m_CurrentSyncRoute != m_Inputs.SyncRoute
				|| IsDifferentSyncRouteConnectedModules()
				|| m_CurrentSyncRouteGroup != m_Inputs.SyncRouteGroup)
			{
				changed = true;
				m_CurrentSyncRoute = m_Inputs.SyncRoute;
				m_CurrentSyncRouteGroup = m_Inputs.SyncRouteGroup;
				if (m_Inputs.SyncRouteConnectedModules != null)
				{
					m_CurrentSyncRouteConnectedModules = new int[m_Inputs.SyncRouteConnectedModules.Length];
					Array.Copy(m_Inputs.SyncRouteConnectedModules, m_CurrentSyncRouteConnectedModules, m_Inputs.SyncRouteConnectedModules.Length);
				}
			}
			return changed;
		}

		/// <summary>
		/// Null on either side, or unequal lengths, counts as different; otherwise elements are
		/// compared in order, e.g. {2,3} against {2,4} differs at index 1.
		/// </summary>
		private bool IsDifferentSyncRouteConnectedModules()
		{
			if (m_CurrentSyncRouteConnectedModules == null
				|| m_Inputs.SyncRouteConnectedModules == null
				|| m_CurrentSyncRouteConnectedModules.Length != m_Inputs.SyncRouteConnectedModules.Length)
			{
				return true;
			}
			for (int i = 0; i < m_Inputs.SyncRouteConnectedModules.Length; i++)
			{
				if (m_CurrentSyncRouteConnectedModules[i] != m_Inputs.SyncRouteConnectedModules[i])
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns 1 on success and 0 on any failure; each failure path calls Cleanup first. The
		/// finally block always copies the error info into m_Outputs and publishes it as
		/// m_returnData, even on early returns. m_Outputs is created before m_Inputs is
		/// dereferenced, so a null request still leaves valid outputs.
		/// </summary>
		public override int Setup(IPhysicsParameters parameters)
		{
			SigGenReturnCode returnCode = SigGenReturnCode.Success;
			bool success = false;
			try
			{
				m_Inputs = parameters as CRFSPlayParameters;
				m_Outputs = new CompleteEventArgs();

				// SyncConfig.None skips chassis setup and leaves the recorded route untouched;
				// chassis programming happens before validation, so it runs even when validation
				// then fails.
				if (m_Inputs.SyncRoute != SyncConfig.None && SyncChassisSettingChanged())
				{
					SetupPXIeChassisForMIMO(m_Inputs);
				}

				success = Validate();
				if (!success)
				{
					Cleanup();
					return 0;
				}

				returnCode = m_source.InitiateSignalGeneration(m_Inputs, m_currentAbortHandler);
				if (returnCode != SigGenReturnCode.Success)
				{
					ErrorUtil.InsertAndTraceError(this, ReportEnumType.ExecutionError, null, returnCode.ToString() + " error in InitiateSignalGeneration()");
					Cleanup();
					return 0;
				}

				returnCode = m_source.SetupSignalGeneration();
				if (returnCode != SigGenReturnCode.Success)
				{
					ErrorUtil.InsertAndTraceError(this, ReportEnumType.ExecutionError, null, returnCode.ToString() + " error in SetupSignalGeneration()");
					Cleanup();
					return 0;
				}

				success = true;
			}
			catch (Exception ex)
			{
				ErrorUtil.InsertAndTraceException(this, ReportEnumType.ExecutionError, null, ex);
				Cleanup();
				success = false;
			}
			finally
			{
				m_Outputs.setInformation(RetrieveErrorInfo());
				m_returnData = m_Outputs;
			}

			return success ? 1 : 0;
		}

		/// <summary>
		/// The source's zero-index module number and a master flag go to the chassis. On failure
		/// the error is logged but Setup carries on.
		/// </summary>
		private void SetupPXIeChassisForMIMO(CRFSPlayParameters inputs)
		{
			int zeroIndexModuleNumber = m_source.GetZeroIndexModuleNumber();
			bool isMaster = inputs.SyncRoute == SyncConfig.Master;
			if (!m_Chassis.SetupMimoConfiguration(inputs.SyncRouteConnectedModules, isMaster, zeroIndexModuleNumber, true))
			{
				ErrorUtil.InsertAndTraceError(this, ReportEnumType.ExecutionError, null, "Error in SetupMimoConfiguration()");
				m_CurrentSyncRouteConnectedModules = null;
			}
		}

		/// <summary>
		/// A transaction id of 0 makes this a no-op; failures are logged, not thrown.
		/// </summary>
		public override void Arm(int transactionId)
		{
			SigGenReturnCode returnCode = SigGenReturnCode.Success;
			try
			{
				if (transactionId != 0)
				{
					returnCode = m_source.StartSignalGeneration();
					if (returnCode != SigGenReturnCode.Success)
					{
						ErrorUtil.InsertAndTraceError(this, ReportEnumType.ExecutionError, null, returnCode.ToString() + " error in StartSignalGeneration()");
					}
				}
			}
			catch (Exception ex)
			{
				ErrorUtil.InsertAndTraceException(this, ReportEnumType.ExecutionError, null, ex);
			}
		}

		public override bool CompleteAcquisition(IPhysicsParameters parameters, int transactionId)
		{
			// Releases the source before the outputs are filled. The values come from m_Inputs
			// stored by the last Setup, not from the parameters argument.
			Cleanup();
			m_Outputs.SetActualOutputAtten(-3);
			m_Outputs.setInformation(RetrieveErrorInfo());
			m_Outputs.SetExternalSwitchBoxUsed(m_Inputs.UseExternalSwitchBox);
			return true;
		}

		/// <summary>
		/// Stops the server's handling of the parameters and then the source. Exceptions are only
		/// traced, and FireAbort runs afterwards whenever parameters is non-null.
		/// </summary>
		public override void Abort(IPhysicsParameters parameters)
		{
			try
			{
				m_server.AbortParameter(parameters);
				m_source.stop();
			}
			catch (Exception ex)
			{
				PhysicsTrace.TraceException("CRFSPlayAlgorithm.Abort()", ex);
			}
			finally
			{
				if (parameters != null)
				{
					base.FireAbort(parameters);
				}
			}
		}

		public override void FireComplete()
		{
			FireComplete(this, m_Outputs);
		}

		/// <summary>
		/// Forwards the trigger only when the caller's handle equals the handle the resource
		/// manager holds for the CRFSource resource.
		/// </summary>
		public void SwTrigger(Guid resourceHandle)
		{
			try
			{
				if (resourceHandle == m_ResourceManager.GetHandleFromResource(ResourcesToAcquireEnum.CRFSource))
				{
					m_source.SwTrigger();
				}
				else
				{
					PhysicsTrace.Trace(TraceEventType.Critical, "CRFSPlayAlgorithm.SwTrigger() - Resource handle does not match handle associated with CRFSource resource");
				}
			}
			catch (Exception ex)
			{
				PhysicsTrace.TraceException("CRFSPlayAlgorithm.SwTrigger()", ex);
			}
		}

		/// <summary>
		/// Every request shares queue 1, matching GetQueueID.
		/// </summary>
		public override IList<int> GetQueueIdSet()
		{
			return new int[] { 1 };
		}

		public override int GetQueueID(IPhysicsParameters parameters)
		{
			return 1;
		}

		/// <summary>
		/// Swallows and traces errors so that error paths in Setup and CompleteAcquisition can
		/// still finish.
		/// </summary>
		private void Cleanup()
		{
			try
			{
				m_source.CleanupSignalGeneration();
			}
			catch (Exception ex)
			{
				PhysicsTrace.TraceException("CRFSPlayAlgorithm.Cleanup()", ex);
			}
		}

		/// <summary>
		/// Checks run in order: the resource lock first, then the presence of the source, then the
		/// step parameters.
		/// </summary>
		private bool Validate()
		{
			if (!m_ResourceManager.IsResourceAvailable(ResourcesToAcquireEnum.CRFSource, m_Inputs.ResourceHandle))
			{
				ErrorUtil.InsertAndTraceError(this, ReportEnumType.ResourceLocked, null, "Required resource(s) are currently locked");
				return false;
			}
			if (m_source == null)
			{
				ErrorUtil.InsertAndTraceError(this, ReportEnumType.HardwareUnavailable, null, "Required hardware is unavailable");
				return false;
			}
			return ValidateInputParameters();
		}

		/// <summary>
		/// Validates and also rewrites m_Inputs in place. Errors accumulate in valid so that all
		/// problems are logged; an empty or null step list returns at once.
		/// </summary>
		private bool ValidateInputParameters()
		{
			bool valid = true;
			if (m_Inputs.TimeStepData == null || m_Inputs.TimeStepData.Count == 0)
			{
				ErrorUtil.InsertAndTraceError(this, ReportEnumType.InvalidParameter, null, "TimeStepData parameter is either null or empty");
				return false;
			}

			// With the external switch box, the request's RF path and each visited step's RF path
			// are forced to ExternalSwitchBox, and External triggers become Free.
			bool useExternalSwitchBox = m_Inputs.UseExternalSwitchBox;
			if (useExternalSwitchBox)
			{
				m_Inputs.RFPath = CRFSourceRFIO.ExternalSwitchBox;
			}

			int stepCount = m_Inputs.TimeStepData.Count;
			for (int i = 0; i < stepCount; i++)
			{
				TimeStepData step = m_Inputs.TimeStepData[i];
				if (useExternalSwitchBox)
				{
					m_Inputs.TimeStepData[i].RFPath = CRFSourceRFIO.ExternalSwitchBox;
					if (m_Inputs.TimeStepData[i].TriggerSource == CRFSTriggerSource.External)
					{
						m_Inputs.TimeStepData[i].TriggerSource = CRFSTriggerSource.Free;
					}
				}

				bool isFirstStep = i == 0;
				// Only List mode visits every step; Normal and PowerSearch break at step 1, so
				// only the first step is rewritten and checked.
				if (m_Inputs.OperatingMode == CRFSOperatingMode.List)
				{
					// A Continuous or ContinuousSeamless step must be followed by a non-Free
					// trigger; for steps [Continuous, Free], step 1 is reported. The next step's
					// trigger is read before this loop rewrites it on the next pass.
					int nextStep = i + 1;
					if (nextStep < stepCount)
					{
						CRFSTriggerSource nextTriggerSource = m_Inputs.TimeStepData[nextStep].TriggerSource;
						if (step.PlaybackMode == CRFSPlaybackMode.Continuous || step.PlaybackMode == CRFSPlaybackMode.ContinuousSeamless)
						{
							if (nextTriggerSource == CRFSTriggerSource.Free)
							{
								ErrorUtil.InsertAndTraceError(this, ReportEnumType.InvalidParameter, null, "TriggerSource parameter of step " + nextStep.ToString() + "cannot be \"Free\" if playback mode of previous step is \"Continuous\"");
								valid = false;
							}
						}
					}
					if (useExternalSwitchBox)
					{
						m_Inputs.TimeStepData[i].TriggerOut = CRFSTriggerOutput.ExternalSwitchBox;
						// The first step is marked FirstStep and every later step OtherSteps.
						m_Inputs.TimeStepData[i].TriggerOutSelection = isFirstStep ? CRFSTriggerOutSelection.FirstStep : CRFSTriggerOutSelection.OtherSteps;
					}
				}
				else if (m_Inputs.OperatingMode == CRFSOperatingMode.Normal)
				{
					if (i >= 1)
					{
						break;
					}
				}
				else if (m_Inputs.OperatingMode == CRFSOperatingMode.PowerSearch)
				{
					if (i >= 1)
					{
						break;
					}
					// Power search requires ALCOpenLoop to be true.
					if (!m_Inputs.ALCOpenLoop)
					{
						ErrorUtil.InsertAndTraceError(this, ReportEnumType.InvalidParameter, null, "ALCOpenLoop parameter cannot be \"false\" when in power search mode");
						valid = false;
					}
				}

				// CW with PlayNTimes is rejected only in List mode. AsPrevious is rejected on the
				// first step in List and PowerSearch modes but allowed in Normal mode; other
				// waveform types pass.
				switch (step.WaveformType)
				{
					case CRFSWaveformType.CW:
						if (m_Inputs.OperatingMode == CRFSOperatingMode.List && step.PlaybackMode == CRFSPlaybackMode.PlayNTimes)
						{
							ErrorUtil.InsertAndTraceError(this, ReportEnumType.InvalidParameter, null, "PlaybackMode parameter of step " + i.ToString() + " is invalid. \"PlayNTimes\" is not a valid playback mode if the waveform type is \"CW\"");
							valid = false;
						}
						break;
					case CRFSWaveformType.AsPrevious:
						if (m_Inputs.OperatingMode == CRFSOperatingMode.List || m_Inputs.OperatingMode == CRFSOperatingMode.PowerSearch)
						{
							if (isFirstStep)
							{
								ErrorUtil.InsertAndTraceError(this, ReportEnumType.InvalidParameter, null, "WaveformType parameter is invalid. \"AsPrevious\" cannot be the waveform type of the first step");
								valid = false;
							}
						}
						break;
				}
			}
			return valid;
		}

		/// <summary>
		/// Applies only when the source implements IPimSharingResources. It throws if any step
		/// routes its trigger output to WdifTrigger1 while that port's user is "Receiver".
		/// </summary>
		private void CheckResourceIsAvailable(CRFSPlayParameters crfsParam)
		{
			IPimSharingResources sharingResources = m_source as IPimSharingResources;
			if (sharingResources != null)
			{
				string trigger1User = sharingResources.GetWdifTrigger1User();
				int stepCount = crfsParam.TimeStepData.Count;
				for (int i = 0; i < stepCount; i++)
				{
					if (crfsParam.TimeStepData[i].TriggerOut == CRFSTriggerOutput.WdifTrigger1 && trigger1User == "Receiver")
					{
						throw new Exception("Sharing WDIF-Trigger1 port is used by receiver, not available for source");
					}
				}
			}
		}

		/// <summary>
		/// A handler that is already registered is ignored and keeps its first Guid. Past 200
		/// entries a warning is traced, but the handler is still added.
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
					PhysicsTrace.Trace(TraceEventType.Critical, "CRFSPlayAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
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
		/// Handler keys are copied first so entries can be removed during dispatch. A handler is
		/// called when the filter level is None or its Guid matches the current request's Guid.
		/// Remoting proxies are invoked asynchronously through CompleteCallback, and local handlers
		/// run synchronously while the lock is held. A failing handler is dropped only if it is
		/// null or the error is a SocketException.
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
					PhysicsTrace.TraceException("CRFSPlayAlgorithm.FireComplete()", ex);
					if (handler == null || ex is SocketException)
					{
						PhysicsTrace.Trace(TraceEventType.Critical, "CRFSPlayAlgorithm.FireComplete() - Client disconnected, removing from hashtable");
						m_CompleteEventsHashtable.Remove(handler);
					}
				}
			}
			Monitor.Exit(this);
		}

		/// <summary>
		/// Ends the asynchronous call. On a SocketException the handler is removed under
		/// lock(this), the same monitor that Monitor.Enter uses elsewhere.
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
				PhysicsTrace.TraceException("CRFSPlayAlgorithm.CompleteCallback()", ex);
				if (handler == null || ex is SocketException)
				{
					PhysicsTrace.Trace(TraceEventType.Critical, "CRFSPlayAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");
					lock (this)
					{
						m_CompleteEventsHashtable.Remove(handler);
					}
				}
			}
		}
	}

	[Request("CRFSPlay")]
	public class CRFSPlayAlgorithmBuilder : PhysicsAlgorithmBuilder
	{
		protected IPhysicsAlgorithm m_Algorithm;

		public CRFSPlayAlgorithmBuilder()
		{
			m_Algorithm = null;
		}

		/// <summary>
		/// Caches one instance per builder, so every request shares the same algorithm and its
		/// state.
		/// </summary>
		public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
		{
			if (m_Algorithm == null)
			{
				ResourceManager resourceManager = ResourceManager.Instance;
				m_Algorithm = new CRFSPlayAlgorithm(server, resourceManager);
			}
			return m_Algorithm;
		}

		/// <summary>
		/// Always builds a new instance; args takes no part.
		/// </summary>
		public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args)
		{
			ResourceManager resourceManager = ResourceManager.Instance;
			return new CRFSPlayAlgorithm(server, resourceManager);
		}
	}
}
