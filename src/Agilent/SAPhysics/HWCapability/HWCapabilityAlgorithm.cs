/*
 * Reports the instrument's hardware capabilities to clients and delivers the result to registered
 * completion handlers. Execute, or LockedPreviewSettings for a one-off preview, fills a
 * CompleteEventArgs in one of two ways: by asking the receiver object directly, or by copying
 * values from the shared capabilities container and then building a keyed query table from them.
 * Source and MPA capabilities are appended on both paths. FireComplete() later hands the stored
 * result of the last Execute to the registered handlers, filtering by client guid unless events
 * are unfiltered. Handler registration, dispatch and removal of disconnected clients all
 * synchronize on the algorithm's own monitor.
 */
namespace Agilent.SAPhysics.HWCapability
{
    using Agilent.Physics;
    using Agilent.ObtPhysics;
    using HADS;
    using Agilent.SAPhysics;
    #region Using directives

    using System;
    using System.Collections;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Messaging;
    using System.Threading;
    using Agilent.Physics.Logging;
    using Version = Agilent.Physics.Version;

    #endregion


    /// <summary>
    /// Serves both as the physics algorithm the server runs and as the event source clients
    /// subscribe to for completion notices; one instance keeps both the subscriber table and the
    /// most recent Execute result.
    /// </summary>
    public class HWCapabilityAlgorithm : PhysicsAlgorithm, IHWCapabilityEventsAlgorithm
    {
        // Reference to the hardware capabilities container
        private HWCapabilitiesContainer m_HardwareCapabilitiesContainer;

        /// <summary>
        /// Parameters of the most recent Execute; filtered dispatch in FireComplete compares each
        /// handler's guid to this object's Guid, so an Execute must have set it first.
        /// </summary>
        private HWCapabilityParameters m_Inputs;

        /// <summary>
        /// Result of the most recent Execute, sent by the parameterless FireComplete; it stays null
        /// until Execute has run once.
        /// </summary>
        private CompleteEventArgs m_Outputs;

		/// <summary>
		/// Maps each subscribed handler delegate to the client guid given at registration; it is
		/// created on the first registration and changed under the monitor on this.
		/// </summary>
		private Hashtable m_CompleteEventsHashtable;

		public HWCapabilityAlgorithm(PhysicsServer server)
			: base(server)
		{
            // The container is fetched once here, so every later capability read in this instance
            // goes to the same container object.
            m_HardwareCapabilitiesContainer = HardwareFactory.Instance.HardwareManager.GetHWCapabilitiesContainer;
		}

		protected override EventArgs LockedPreviewSettings(IPhysicsParameters parameters)
		{
			// A fresh result object leaves m_Inputs and m_Outputs, and thus what FireComplete
			// sends, unchanged by a preview.
			CompleteEventArgs outputs = new CompleteEventArgs();

			try
			{
                // ClientVersion is cast with as, so a value of any other type reaches
                // GetHardwareCapabilities as null.
                GetHardwareCapabilities(outputs, parameters.ClientVersion as Version);
			}
			catch (Exception exception)
			{
				// Errors are logged, not thrown, so the caller gets whatever fields were filled
				// before the failure.
				ErrorUtil.InsertAndTraceException(this, ReportEnumType.LogicalErrorReport, null, exception);
			}
			return outputs;
		}

		public override void Execute(IPhysicsParameters parameters)
		{
			try
			{
				// If parameters is not HWCapabilityParameters this yields null and the
				// ClientVersion access below throws; the catch logs it and the finally still
				// completes m_Outputs.
				m_Inputs = parameters as HWCapabilityParameters;
				m_Outputs = new CompleteEventArgs();
				GetHardwareCapabilities(m_Outputs, m_Inputs.ClientVersion as Version);
			}
			catch (Exception ex)
			{
				ErrorUtil.InsertAndTraceException(this, ReportEnumType.LogicalErrorReport, null, ex);
				// Returning here still runs the finally block, so error information is attached on
				// failure too.
				return;
			}
			finally
			{
				// Runs on success and failure alike, attaching whatever RetrieveErrorInfo reports
				// to the result FireComplete will send.
				m_Outputs.setInformation(this.RetrieveErrorInfo());
				// Cleared after every Execute, whether or not the capability query succeeded.
				ForceSyncWithHW = false;
			}
		}

		public override void FireComplete()
		{
			// Sends the stored m_Outputs, so it reflects only the last Execute; calling it before
			// any Execute passes null as the event args.
			FireComplete(this, m_Outputs);
		}

        /// <summary>
        /// Fills outputs along one of two paths, chosen by instrument model and receiver type, then
        /// appends source and MPA capabilities. Exceptions from the receiver or container path
        /// propagate to the caller, which logs them, while those from the source lookup and the MPA
        /// step are swallowed here.
        /// </summary>
        private void GetHardwareCapabilities(CompleteEventArgs outputs, Version clientVersion)
        {
            // Placeholder values set before either path; the container path never changes them, so
            // its query table's SWRevision entry carries this text.
            outputs.SetModelNumber("Not Supported");
            outputs.SetSWRevision("Not Supported");
            outputs.SetUSBDevicesInfo(m_HardwareCapabilitiesContainer.GetUSBDevicesInfo());
            //If receiver is IPIMICAPABILITY get it directly
            ICapability iCapRcvr = HardwareFactory.Instance.HardwareManager.GetReceiver() as ICapability;

            string modelNumber = HardwareFactory.Instance.HardwareManager.m_HWConstructInfo.InstrumentModelNumber;
            // The receiver is queried directly only when the model is none of the four listed and
            // the receiver implements ICapability; for example, model M9420A takes the container
            // path even when the receiver implements ICapability.
            if (  ! ( modelNumber == "M9420A" || modelNumber == "M9421A" || modelNumber == "E6640A" || modelNumber == "E6650A" ) && iCapRcvr != null)
            {
                // An empty table (capacity 100, load factor 0.5) is installed first, so
                // outputs.Query is non-null when InternalSourcePresent is added below.
                outputs.SetQuery(new Hashtable(100, 0.5f));
                iCapRcvr.GetCapability(outputs);
            }
            else
            {//Else get from the container which is loaded from the Description
                // This path also assigns the query table, through LoadQueryTable.
                SetCapabilitiesFromContainer(outputs, clientVersion);
            }
            // Now add source capabilities to the query table 
            IPimSource iSource = null;
            try
            {
                // Any exception from GetSource is swallowed, leaving iSource null, so the source
                // is reported absent.
                iSource = HardwareFactory.Instance.HardwareManager.GetSource();
            }
            catch
            {}
            // Hashtable.Add throws on an existing key; LoadQueryTable does not add this key, so on
            // the container path it is added only here.
            outputs.Query.Add("InternalSourcePresent", iSource != null);
            // A source that exists but does not implement ICapability is reported present yet adds
            // no further capabilities.
            ICapability iCapSource = iSource as ICapability;
            if (iCapSource != null)
                iCapSource.GetCapability(outputs);

            // Now, see if there is an MPA and, if so, get its capabilities
            try
            {
                // The direct cast throws InvalidCastException when Mpa is non-null but not
                // ICapability; that, and any error from GetCapability, is swallowed, so MPA
                // capabilities are simply left out.
                ICapability iCapMpa = (ICapability)HardwareFactory.Instance.HardwareManager.Mpa;
                if (iCapMpa != null)
                    iCapMpa.GetCapability(outputs);
            }
            catch
            {}
        }

        /// <summary>
        /// Copies capability values from the container into outputs, then loads trigger
        /// capabilities and last the query table. The order matters: LoadQueryTable reads many
        /// outputs properties, including TriggerSourceList and RBWNoiseBW, so it must run after
        /// every setter here.
        /// </summary>
        private void SetCapabilitiesFromContainer(CompleteEventArgs outputs, Version clientVersion)
        {
            // Sample-rate, IQ-point and capture-sample limits come from the NarrowBandIF
            // sub-container; without that entry the member reads below throw and the caller logs
            // the error.
            DifCapabilitiesContainer diFContainer = m_HardwareCapabilitiesContainer.GetDifCapabilitiesContainer("NarrowBandIF");

            // Frequency
            outputs.SetMinFreq(m_HardwareCapabilitiesContainer.MinFreq);
            outputs.SetMaxFreq(m_HardwareCapabilitiesContainer.MaxFreq);
            outputs.SetFreqStep(m_HardwareCapabilitiesContainer.FreqStep);
            outputs.SetMinExtRefFreq(m_HardwareCapabilitiesContainer.MinExtRefFreq);
            outputs.SetMaxExtRefFreq(m_HardwareCapabilitiesContainer.MaxExtRefFreq);
            outputs.SetRefFreqSource(m_HardwareCapabilitiesContainer.GetFreqRefTypes());
            outputs.SetExtRefAutoSense(m_HardwareCapabilitiesContainer.ExtRefAutoSense);

            // Attenuation and RFPreamp
            outputs.SetMinMechAtten(m_HardwareCapabilitiesContainer.MinMechAtten);
            outputs.SetMaxMechAtten(m_HardwareCapabilitiesContainer.MaxMechAtten);
            outputs.SetMechAttenStep(m_HardwareCapabilitiesContainer.MechAttenStep);
            outputs.SetMaxRFInputLevel(m_HardwareCapabilitiesContainer.MaxRFInputLevel);
            outputs.SetElecAttenPresent(m_HardwareCapabilitiesContainer.ElecAttenPresent);
            outputs.SetMaxElecAttenFreq(m_HardwareCapabilitiesContainer.EAttenMaxFreq);
            outputs.SetMinElecAtten(m_HardwareCapabilitiesContainer.ElecAttenMinInDB);
            outputs.SetMaxElecAtten(m_HardwareCapabilitiesContainer.ElecAttenMaxInDB);
            outputs.SetElecAttenStep(m_HardwareCapabilitiesContainer.ElecAttenStepInDB);


            outputs.SetRFPreampPresent(m_HardwareCapabilitiesContainer.RFPreampPresent);
            outputs.SetMaxRFPreampFreq(m_HardwareCapabilitiesContainer.MaxRFPreampFreq);
            outputs.SetMinRFPreampGain(m_HardwareCapabilitiesContainer.MinRFPreampGain);
            outputs.SetMaxRFPreampGain(m_HardwareCapabilitiesContainer.MaxRFPreampGain);
            outputs.SetRFPreampGainStep(m_HardwareCapabilitiesContainer.RFPreampGainStep);
            outputs.SetMaxRFPreampLevel(m_HardwareCapabilitiesContainer.MaxRFPreampLevel);

            outputs.SetUWPreampPresent(m_HardwareCapabilitiesContainer.UWPreampPresent);
            outputs.SetMaxUWPreampFreq(m_HardwareCapabilitiesContainer.MaxUWPreampFreq);
            outputs.SetMinUWPreampGain(m_HardwareCapabilitiesContainer.MinUWPreampGain);
            outputs.SetMaxUWPreampGain(m_HardwareCapabilitiesContainer.MaxUWPreampGain);
            outputs.SetUWPreampGainStep(m_HardwareCapabilitiesContainer.UWPreampGainStep);

            outputs.SetPreSelectorBypass(m_HardwareCapabilitiesContainer.PreselectorBypass);
            outputs.SetLowBandSwitchBypass(m_HardwareCapabilitiesContainer.LowBandSwitchBypass);
            outputs.SetRFPreselectorHWPresent(m_HardwareCapabilitiesContainer.RFPreselectorHWPresent);

            outputs.SetMinRbw(m_HardwareCapabilitiesContainer.MinRbw);
            outputs.SetMaxRbw(m_HardwareCapabilitiesContainer.MaxRbw);

            //IFBW
            outputs.SetMinIFBWGaussian(m_HardwareCapabilitiesContainer.MinIFBWGaussian);
            outputs.SetMinIFBWFlat(m_HardwareCapabilitiesContainer.MinIFBWFlat);
            outputs.SetMaxIFBWGaussian(m_HardwareCapabilitiesContainer.MaxIFBWGaussian);
            outputs.SetMaxIFBWFlat(m_HardwareCapabilitiesContainer.MaxIFBWFlat);

            outputs.SetMinVbw(m_HardwareCapabilitiesContainer.MinVbw);
            outputs.SetMaxVbw(m_HardwareCapabilitiesContainer.MaxVbw);
   
            outputs.SetMinIFGain(m_HardwareCapabilitiesContainer.MinIFGain);
            outputs.SetMaxIFGain(m_HardwareCapabilitiesContainer.MaxIFGain);
            outputs.SetIFGainStep(m_HardwareCapabilitiesContainer.IFGainStep);

            outputs.SetMaxSampleRate(diFContainer.MaxSampleRate);
            outputs.SetSampleRateEnabled(diFContainer.SampleRateEnabled);
            outputs.SetMaxIQPoints(diFContainer.MaxIQPoints);
            outputs.SetAcqPlayback(m_HardwareCapabilitiesContainer.AcqPlayback);
            outputs.SetMaxCaptureSamples(diFContainer.MaxCaptureSamples);

            // Options reported by the hardware; the same collection goes under the Options key of
            // the query table.
            outputs.SetOptions(m_HardwareCapabilitiesContainer.HwReportedOptions);



            outputs.SetInternalTGState(m_HardwareCapabilitiesContainer.InternalTGState);
            outputs.SetInternalTGRFOn(m_HardwareCapabilitiesContainer.InternalTGRFOn);
            outputs.SetMinInternalTGOutputLevel(m_HardwareCapabilitiesContainer.MinInternalTGOutputLevel);
            outputs.SetMaxInternalTGOutputLevel(m_HardwareCapabilitiesContainer.MaxInternalTGOutputLevel);
            outputs.SetMinInternalTGAtten(m_HardwareCapabilitiesContainer.MinInternalTGAtten);
            outputs.SetMaxInternalTGAtten(m_HardwareCapabilitiesContainer.MaxInternalTGAtten);
            outputs.SetMinInternalTGFreq(m_HardwareCapabilitiesContainer.MinInternalTGFreq);
            outputs.SetMaxInternalTGFreq(m_HardwareCapabilitiesContainer.MaxInternalTGFreq);
            outputs.SetMinInternalTGSweepTime(m_HardwareCapabilitiesContainer.MinInternalTGSweepTime);
            outputs.SetMaxInternalTGSweepTime(m_HardwareCapabilitiesContainer.MaxInternalTGSweepTime);
            outputs.SetMinInternalTGDACValue(m_HardwareCapabilitiesContainer.MinInternalTGDACValue);
            outputs.SetMaxInternalTGDACValue(m_HardwareCapabilitiesContainer.MaxInternalTGDACValue);
            outputs.SetTGCutOffPoint(m_HardwareCapabilitiesContainer.TGCutOffPoint);
            outputs.SetLOOverSweptLimitFreq(m_HardwareCapabilitiesContainer.LOOverSweptLimitFreq);

            outputs.SetSignalInputList(m_HardwareCapabilitiesContainer.SignalInputs);
            outputs.SetRFInputImpedance(m_HardwareCapabilitiesContainer.RFInputImpedance);
            // Coupling is taken from the container's DCInputCoupling, so the query table's
            // RFInputCoupling and DCInputCoupling entries hold the same value.
            outputs.SetRFInputCoupling(m_HardwareCapabilitiesContainer.DCInputCoupling);

            // Detector modes and VBW average types list every value of their enums; they are not
            // read from the hardware.
            outputs.SetDetectorModeList((DetectorMode[])System.Enum.GetValues(typeof(DetectorMode)));
            outputs.SetVBWAverageTypeList((VBWAverageType[])System.Enum.GetValues(typeof(VBWAverageType)));

            outputs.SetTGPresent(m_HardwareCapabilitiesContainer.TGPresent);

            outputs.SetDIFCapability(m_HardwareCapabilitiesContainer.GetDifCapabilitiesContainerHashTables());
            // TOI data is left null on this path.
            outputs.SetTOIData(null);

            outputs.SetFrequencyRefCapability(m_HardwareCapabilitiesContainer.GetFrequencyRefCapabilitiesHashTable());

            // Must precede LoadQueryTable, which copies TriggerSourceList and TriggerProperties.
            this.LoadTriggerCapabilities(ref outputs);

            // RBW-to-noise-bandwidth table; LoadQueryTable copies it under RBWNoiseBW, so it is
            // set before that call.
            outputs.SetRBWNoiseBW(m_HardwareCapabilitiesContainer.GetRbwNoiseBWHashTable());

            this.LoadQueryTable(ref outputs, clientVersion);
        }

        /// <summary>
        /// Prefers the trigger set named B2IQTriggerCapabilities and falls back to the entry at
        /// index 0 when no set has that name.
        /// </summary>
        private void LoadTriggerCapabilities(ref CompleteEventArgs outputs)
        {
            TriggerCapabilitiesContainer triggerInformation = m_HardwareCapabilitiesContainer.GetTriggerCapabilitiesByName("B2IQTriggerCapabilities");
            if (triggerInformation == null)
            {
                // Name not found, trying by index
                triggerInformation = m_HardwareCapabilitiesContainer.GetTriggerCapabilitiesByIndex(0);
            }

            outputs.SetTriggerSourceList(triggerInformation.SupportedTriggers);
            outputs.SetTriggerProperties(triggerInformation.GetHashTable());
        }

        /// <summary>
        /// Builds the keyed query table clients read, mostly mirroring values already on outputs,
        /// plus some read straight from the container. Hashtable.Add throws ArgumentException on a
        /// repeated key, so each key may appear only once.
        /// </summary>
        private void LoadQueryTable(ref CompleteEventArgs outputs, Version clientVersion)
        {
            //This query table information must match the previous CompleteEventArgs.GetQuery() in the old SA analyzer.
            Hashtable queryTable = new System.Collections.Hashtable(128, .5f);

            // Looked up again here, apart from the lookup in SetCapabilitiesFromContainer, for the
            // deep-capture entries further down.
            DifCapabilitiesContainer diFContainer = m_HardwareCapabilitiesContainer.GetDifCapabilitiesContainer("NarrowBandIF");

            queryTable.Add("SWRevision", outputs.SWRevision);
            queryTable.Add("MaxIQPoints", outputs.MaxIQPoints);
            queryTable.Add("MaxSampleRate", outputs.MaxSampleRate);
            queryTable.Add("SampleRateEnabled", outputs.SampleRateEnabled);
            queryTable.Add("AcqPlayback", outputs.AcqPlayback);
            queryTable.Add("MinFreq", outputs.MinFreq);
            queryTable.Add("MaxFreq", outputs.MaxFreq);
            queryTable.Add("FreqStep", outputs.FreqStep);
            queryTable.Add("MinExtRefFreq", outputs.MinExtRefFreq);
            queryTable.Add("MaxExtRefFreq", outputs.MaxExtRefFreq);
            queryTable.Add("RefFreqSource", outputs.RefFreqSource);
            queryTable.Add("ExtRefAutoSense", outputs.ExtRefAutoSense);
            // Convert to host based values for backwards compatible query table
            queryTable.Add("MinRbw", outputs.MaxRbw);
            // Each RBW key takes the opposite bound from outputs: the MinRbw key holds
            // outputs.MaxRbw and the MaxRbw key holds outputs.MinRbw.
            queryTable.Add("MaxRbw", outputs.MinRbw);
            queryTable.Add("MinVbw", outputs.MinVbw);
            queryTable.Add("MaxVbw", outputs.MaxVbw);
            queryTable.Add("RefTimebaseDACBitness", m_HardwareCapabilitiesContainer.GetRefTimebaseDACBitness());
            queryTable.Add("IsExtRefLockBWPathWideAvailable", m_HardwareCapabilitiesContainer.GetIsExtRefLockBWPathWideAvailable());
            queryTable.Add("VBWAverageTypeList", outputs.VBWAverageTypeList);
            queryTable.Add("DetectorModeList", outputs.DetectorModeList);
            queryTable.Add("RBWNoiseBW", outputs.RBWNoiseBW);
            queryTable.Add("MinIFBWGaussian", outputs.MinIFBWGaussian);
            queryTable.Add("MaxIFBWGaussian", outputs.MaxIFBWGaussian);
            queryTable.Add("MinIFBWFlat", outputs.MinIFBWFlat);
            queryTable.Add("MaxIFBWFlat", outputs.MaxIFBWFlat);
            queryTable.Add("SignalInputList", outputs.SignalInputList);
            queryTable.Add("RFInputImpedance", outputs.RFInputImpedance);
            queryTable.Add("RFInputCoupling", outputs.RFInputCoupling);
            queryTable.Add("DCInputCoupling", m_HardwareCapabilitiesContainer.DCInputCoupling);
            queryTable.Add("ACInputCoupling", m_HardwareCapabilitiesContainer.ACInputCoupling);
            queryTable.Add("MinMechAtten", outputs.MinMechAtten);
            queryTable.Add("MaxMechAtten", outputs.MaxMechAtten);
            queryTable.Add("MechAttenStep", outputs.MechAttenStep);
            queryTable.Add("MaxRFInputLevel", outputs.MaxRFInputLevel);
            queryTable.Add("MaxRFPreampLevel", outputs.MaxRFPreampLevel);
            queryTable.Add("ElecAttenPresent", outputs.ElecAttenPresent);
            queryTable.Add("MaxElecAttenFreq", outputs.MaxElecAttenFreq);
            queryTable.Add("MinElecAtten", outputs.MinElecAtten);
            queryTable.Add("MaxElecAtten", outputs.MaxElecAtten);
            queryTable.Add("ElecAttenStep", outputs.ElecAttenStep);
            queryTable.Add("RFPreampPresent", outputs.RFPreampPresent);
            queryTable.Add("MaxRFPreampFreq", outputs.MaxRFPreampFreq);
            queryTable.Add("MinRFPreampFreq", m_HardwareCapabilitiesContainer.MinRFPreampFreq);
            queryTable.Add("MinRFPreampGain", outputs.MinRFPreampGain);
            queryTable.Add("MaxRFPreampGain", outputs.MaxRFPreampGain);
            queryTable.Add("RFPreampGainStep", outputs.RFPreampGainStep);
            queryTable.Add("TGPresent", outputs.TGPresent);
            queryTable.Add("UWPreampPresent", outputs.UWPreampPresent);
            queryTable.Add("MaxUWPreampFreq", outputs.MaxUWPreampFreq);
            queryTable.Add("MinUWPreampGain", outputs.MinUWPreampGain);
            queryTable.Add("MaxUWPreampGain", outputs.MaxUWPreampGain);
            queryTable.Add("UWPreampGainStep", outputs.UWPreampGainStep);
            queryTable.Add("PreSelectorBypass", outputs.PreSelectorBypass);
            queryTable.Add("NoiseCorrectionCapability", m_HardwareCapabilitiesContainer.NoiseCorrectionCapability);
            queryTable.Add("RangingMode", m_HardwareCapabilitiesContainer.RangingModes);
            queryTable.Add("MaxAutoFeGain", m_HardwareCapabilitiesContainer.MaxAutoFeGain);
            queryTable.Add("MinAutoFeGain", m_HardwareCapabilitiesContainer.MinAutoFeGain);
            queryTable.Add("AutoFeGainStep", m_HardwareCapabilitiesContainer.AutoFeGainStep);
            queryTable.Add("PreSelectorPresent", m_HardwareCapabilitiesContainer.PreselectorPresent);
            queryTable.Add("AuxIFOutPresent", m_HardwareCapabilitiesContainer.AuxIFOutPresent);
            queryTable.Add("AnalogOutPresent", m_HardwareCapabilitiesContainer.AnalogOutPresent);
            queryTable.Add("SVideoOnlyAvailable", m_HardwareCapabilitiesContainer.SVideoOnlyAvailable);
            queryTable.Add("MinIFGain", outputs.MinIFGain);
            queryTable.Add("MaxIFGain", outputs.MaxIFGain);
            queryTable.Add("IFGainStep", outputs.IFGainStep);
            queryTable.Add("TriggerSourceList", outputs.TriggerSourceList);
            queryTable.Add("TriggerProperties", outputs.TriggerProperties);
            // Deep-capture entries come from the NarrowBandIF container; the MaxCaptureSamples key
            // takes MaxCaptureSamples64, not the MaxCaptureSamples member copied to outputs
            // earlier.
            queryTable.Add("IsDeepCaptureSupported", diFContainer.CapturePlaybackSupported);
            queryTable.Add("MinCaptureSamples", diFContainer.MinCaptureSamples);
            queryTable.Add("MaxCaptureSamples", diFContainer.MaxCaptureSamples64);
            queryTable.Add("Trigger2Present", m_HardwareCapabilitiesContainer.Trigger2Present);
            queryTable.Add("MechAttenPresent", m_HardwareCapabilitiesContainer.MechAttenPresent);
            queryTable.Add("RFIOControlPresent", m_HardwareCapabilitiesContainer.RFIOControlPresent);
            queryTable.Add("Options", m_HardwareCapabilitiesContainer.HwReportedOptions);
            // DifCapability and, below, FrequencyRefCapabilities are fetched from the container
            // again, not read back from outputs.
            queryTable.Add("DifCapability", m_HardwareCapabilitiesContainer.GetDifCapabilitiesContainerHashTables());
            queryTable.Add("TriggerCapability", m_HardwareCapabilitiesContainer.GetAllTriggerCapabilitiesContainerHashtable());
            queryTable.Add("LowBandSwitchBypass", m_HardwareCapabilitiesContainer.LowBandSwitchBypass);
            queryTable.Add("InternalTGState", outputs.InternalTGState);
            queryTable.Add("InternalTGRFOn", outputs.InternalTGRFOn);
            queryTable.Add("MinInternalTGOutputLevel", outputs.MinInternalTGOutputLevel);
            queryTable.Add("MaxInternalTGOutputLevel", outputs.MaxInternalTGOutputLevel);
            queryTable.Add("MinInternalTGAtten", outputs.MinInternalTGAtten);
            queryTable.Add("MaxInternalTGAtten", outputs.MaxInternalTGAtten);
            queryTable.Add("MinInternalTGFreq", outputs.MinInternalTGFreq);
            queryTable.Add("MaxInternalTGFreq", outputs.MaxInternalTGFreq);
            queryTable.Add("MinInternalTGSweepTime", outputs.MinInternalTGSweepTime);
            queryTable.Add("MaxInternalTGSweepTime", outputs.MaxInternalTGSweepTime);
            queryTable.Add("MinInternalTGDACValue", outputs.MinInternalTGDACValue);
            queryTable.Add("MaxInternalTGDACValue", outputs.MaxInternalTGDACValue);
            queryTable.Add("TGCutOffPoint", outputs.TGCutOffPoint);
            queryTable.Add("LOOverSweptLimitFreq", outputs.LOOverSweptLimitFreq);
            queryTable.Add("RFPreselectorHWPresent", outputs.RFPreselectorHWPresent);
            queryTable.Add("ExternalMixingSupported", m_HardwareCapabilitiesContainer.ExternalMixingSupported);
            queryTable.Add("ChirpSweepEnabled", m_HardwareCapabilitiesContainer.ChirpSweepEnabled);
            queryTable.Add("FrequencyRefCapabilities", m_HardwareCapabilitiesContainer.GetFrequencyRefCapabilitiesHashTable());
            queryTable.Add("FastPowerEnabled", m_HardwareCapabilitiesContainer.FastPowerEnabled);
            queryTable.Add("InternalSourceCapability", m_HardwareCapabilitiesContainer.GetInternalSourceCapabilitiesContainerHashTable());
            queryTable.Add("TriggerConfigurationCapabilities", m_HardwareCapabilitiesContainer.GetTrigConfigCapabilitiesContainerHashTables());
            queryTable.Add("AutoFeGainModePresent", m_HardwareCapabilitiesContainer.AutoFeGainModePresent);
            queryTable.Add("AutoRfRangePresent", m_HardwareCapabilitiesContainer.AutoRfRangePresent);
            queryTable.Add("PxiTriggerSuppported", m_HardwareCapabilitiesContainer.PxiTriggerSuppported);
            queryTable.Add("AllowedFreqRanges", m_HardwareCapabilitiesContainer.AllowedFreqRanges);
            queryTable.Add("LODitherEnable", m_HardwareCapabilitiesContainer.LODitherEnable);
            queryTable.Add("FreqConversionEnable", m_HardwareCapabilitiesContainer.FreqConversionEnable);
            queryTable.Add("PhaseNoiseOptimizationEnable", m_HardwareCapabilitiesContainer.PhaseNoiseOptimizationEnable);
            // AttenuatorList is always an empty array on this path.
            queryTable.Add("AttenuatorList", new Hashtable[] { });

            //Assign the query table
            outputs.SetQuery(queryTable);
        }

		/// <summary>
		/// Registers a handler with the client guid used to filter events. A handler already
		/// present is ignored and keeps its first guid, and registration past 200 handlers still
		/// succeeds but is traced as critical.
		/// </summary>
		public void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid)
		{
			// Same monitor as Monitor.Enter in FireComplete and lock(this) in CompleteCallback, so
			// changes to the table happen one at a time.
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
					PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "HWCapabilityAlgorithm.AddCompleteEventHandler() - Number of event handlers > " +
						"200, memory problems possible");
				}
			}
			Monitor.Exit(this);
		}

		/// <summary>
		/// Removes by handler; removing a handler that was never added, or calling before any
		/// registration, does nothing.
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
		/// Sends args to each registered handler whose guid matches the last Execute's input guid,
		/// or to every handler when events are unfiltered; handlers always receive this as sender.
		/// </summary>
		public void FireComplete(object sender, object args)
		{
			// This check runs outside the monitor and only skips dispatch when nothing has ever
			// been registered.
			if (m_CompleteEventsHashtable == null)
			{
				return;
			}
			Monitor.Enter(this);
			// Keys are copied into a list first, so handlers can be removed from the table during
			// the loop without invalidating the enumerator.
			IEnumerator enumeration = m_CompleteEventsHashtable.Keys.GetEnumerator();
			ArrayList toRemoveList = new ArrayList();
			while (enumeration.MoveNext()) toRemoveList.Add(enumeration.Current);
			enumeration = toRemoveList.GetEnumerator();
			while (enumeration.MoveNext())
			{
				CompleteEventHandler handlerRef = null;
				try
				{
					handlerRef = (CompleteEventHandler)enumeration.Current;
					// With filtering on, a handler registered with guid G receives the event only
					// if the last Execute's parameters carried Guid G.
					Guid eventGuid = (Guid)m_CompleteEventsHashtable[handlerRef];
					if (this.EventFilterLevel == Agilent.Physics.EventFilterLevel.Unfiltered ||
						eventGuid == m_Inputs.Guid)
					{
						// Remoted handlers are started with BeginInvoke, so this loop does not
						// wait for the remote client, and CompleteCallback finishes the call;
						// local handlers run synchronously on this thread while the monitor is
						// held.
						if (RemotingServices.IsTransparentProxy(handlerRef.Target))
						{
							handlerRef.BeginInvoke(this, args, new AsyncCallback(CompleteCallback), null);
						}
						else
						{
							handlerRef.Invoke(this, args);
						}
					}
				}
				catch (Exception e)
				{
					PhysicsTrace.TraceException("HWCapabilityAlgorithm.FireComplete()", e);
					// Only a failed cast or a socket error drops the handler; other exceptions are
					// traced and the handler stays registered.
					if (handlerRef == null || e is System.Net.Sockets.SocketException)
					{
						PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "HWCapabilityAlgorithm.FireComplete() - Client disconnected, " +
							"removing from hashtable");
						m_CompleteEventsHashtable.Remove(handlerRef);
					}
				}
			}
			Monitor.Exit(this);
		}

		/// <summary>
		/// Completion callback for the remote BeginInvoke calls; EndInvoke rethrows any exception
		/// from the remote call, which is how a disconnected client is found and removed.
		/// </summary>
		public void CompleteCallback(IAsyncResult result)
		{
			CompleteEventHandler handlerRef = null;
			try
			{
				// The IAsyncResult from a delegate's BeginInvoke is a remoting AsyncResult, whose
				// AsyncDelegate is the handler that was invoked.
				AsyncResult remoteResult = (AsyncResult)result;
				handlerRef = (CompleteEventHandler)remoteResult.AsyncDelegate;
				handlerRef.EndInvoke(remoteResult);
			}
			catch (Exception e)
			{
				PhysicsTrace.TraceException("HWCapabilityAlgorithm.CompleteCallback()", e);
				if (handlerRef == null || e is System.Net.Sockets.SocketException)
				{
					PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "HWCapabilityAlgorithm.CompleteCallback() - Client disconnected, " +
						"removing from hashtable");
					// This runs on a thread-pool thread, so it takes the same monitor as the
					// registration methods before changing the table.
					lock (this) m_CompleteEventsHashtable.Remove(handlerRef);
				}
			}
		}

    }
}
