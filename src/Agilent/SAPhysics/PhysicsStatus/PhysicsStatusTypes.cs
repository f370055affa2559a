/*
 * Defines the status request and the objects that report status back. A request carries nothing
 * beyond what PhysicsParameters already holds. The full status arrives as CompleteEventArgs.
 * ConnectionEventArgs, HardwareStatusEventArgs and MeasurementEventArgs each repeat a slice of
 * those fields under the same names, and DebugInfoEventArgs names the request about to run. Each
 * value pairs a private setter with a public Set method, so the producer fills an args object
 * field by field and consumers only read it. IPhysicsStatusEventsAlgorithm3 lists Add and Remove
 * pairs, each taking a Guid, for the five kinds.
 */
using System;
using System.Collections.Generic;
using Agilent.Physics;

namespace Agilent.SAPhysics.PhysicsStatus
{
	/// <summary>
	/// Declares no members, so a status request is fully described by the base PhysicsParameters.
	/// </summary>
	[Serializable]
	public class PhysicsStatusParameters : PhysicsParameters
	{
	}

	/// <summary>The instrument's whole status: time and temperatures, construction errors, status flags.</summary>
	[Serializable]
	public class CompleteEventArgs : PhysicsResultEventArgs
	{
		/// <summary>
		/// Each value below starts at its default (null, 0 or false) until its Set method is
		/// called. Nothing checks one flag against another.
		/// </summary>
		public TimeTemperatureStamp TimeTemperature { get; private set; }
		public void SetTimeTemperature(TimeTemperatureStamp value) { TimeTemperature = value; }
		/// <summary>
		/// Keeps the array reference passed to SetConstructionErrors, and is null until that call.
		/// </summary>
		public PhysicsInformation[] ConstructionErrors { get; private set; }
		public void SetConstructionErrors(PhysicsInformation[] value) { ConstructionErrors = value; }
		public double ConstructionTime { get; private set; }
		public void SetConstructionTime(double value) { ConstructionTime = value; }
		/// <summary>
		/// The properties from LOUnLock through ExtMixLostLOPower match HardwareStatusEventArgs
		/// name for name. A pushed hardware change can therefore be compared field by field with a
		/// full status read.
		/// </summary>
		public bool LOUnLock { get; private set; }
		public void SetLOUnLock(bool value) { LOUnLock = value; }
		public bool ExtFrequencyReferenceValid { get; private set; }
		public void SetExtFrequencyReferenceValid(bool value) { ExtFrequencyReferenceValid = value; }
		public bool ExternalFrequencyReferenceDetected { get; private set; }
		public void SetExternalFrequencyReferenceDetected(bool value) { ExternalFrequencyReferenceDetected = value; }
		/// <summary>
		/// This value is a string, not the FrequencyReferenceType enum that the request parameters
		/// use. Compare it as text.
		/// </summary>
		public string SelectedFrequencyReferenceSource { get; private set; }
		public void SetSelectedFrequencyReferenceSource(string value) { SelectedFrequencyReferenceSource = value; }
		public bool FrequencyReferenceStatus { get; private set; }
		public void SetFrequencyReferenceStatus(bool value) { FrequencyReferenceStatus = value; }
		public bool ReferenceOsc1000MHzStatus { get; private set; }
		public void SetReferenceOsc1000MHzStatus(bool value) { ReferenceOsc1000MHzStatus = value; }
		public bool SecondLO4800MHzStatus { get; private set; }
		public void SetSecondLO4800MHzStatus(bool value) { SecondLO4800MHzStatus = value; }
		public bool AdcOverload { get; private set; }
		public void SetAdcOverload(bool value) { AdcOverload = value; }
		public bool BBIQInputOverload { get; private set; }
		public void SetBBIQInputOverload(bool value) { BBIQInputOverload = value; }
		public bool BBIQ100MHzDcmPllUnlock { get; private set; }
		public void SetBBIQ100MHzDcmPllUnlock(bool value) { BBIQ100MHzDcmPllUnlock = value; }
		public bool BBIQFeldsparLvdsPllUnlock { get; private set; }
		public void SetBBIQFeldsparLvdsPllUnlock(bool value) { BBIQFeldsparLvdsPllUnlock = value; }
		public bool BBIQFpgaPllUnlock { get; private set; }
		public void SetBBIQFpgaPllUnlock(bool value) { BBIQFpgaPllUnlock = value; }
		public bool CRFSourceFreqUnlock { get; private set; }
		public void SetCRFSourceFreqUnlock(bool value) { CRFSourceFreqUnlock = value; }
		public bool CRFSourceALCUnlevelled { get; private set; }
		public void SetCRFSourceALCUnlevelled(bool value) { CRFSourceALCUnlevelled = value; }
		public bool RFPreselInputOverload { get; private set; }
		public void SetRFPreselInputOverload(bool value) { RFPreselInputOverload = value; }
		public bool RFPreselRF2SwitchError { get; private set; }
		public void SetRFPreselRF2SwitchError(bool value) { RFPreselRF2SwitchError = value; }
		public bool RFPreselBypassSwitchError { get; private set; }
		public void SetRFPreselBypassSwitchError(bool value) { RFPreselBypassSwitchError = value; }
		public bool CRFSourceDACOverload { get; private set; }
		public void SetCRFSourceDACOverload(bool value) { CRFSourceDACOverload = value; }
		public bool ExtMixLostLOPower { get; private set; }
		public void SetExtMixLostLOPower(bool value) { ExtMixLostLOPower = value; }
		/// <summary>
		/// The properties from Aligning through SourceInControlStream match MeasurementEventArgs
		/// name for name.
		/// </summary>
		public bool Aligning { get; private set; }
		public void SetAligning(bool value) { Aligning = value; }
		/// <summary>
		/// A string that is null until set. Nothing here ties it to Aligning.
		/// </summary>
		public string CurrentAlignment { get; private set; }
		public void SetCurrentAlignment(string value) { CurrentAlignment = value; }
		public bool WaitingForTrigger { get; private set; }
		public void SetWaitingForTrigger(bool value) { WaitingForTrigger = value; }
		public bool SourceWaitingForTrigger { get; private set; }
		public void SetSourceWaitingForTrigger(bool value) { SourceWaitingForTrigger = value; }
		public bool SourceInControlStream { get; private set; }
		public void SetSourceInControlStream(bool value) { SourceInControlStream = value; }
		/// <summary>
		/// The properties from SNSConnected through USBDeviceConnected also appear in
		/// ConnectionEventArgs. The full status carries neither ExternalMixerUSBConnected nor
		/// DiscoveringHardware.
		/// </summary>
		public bool SNSConnected { get; private set; }
		public void SetSNSConnected(bool value) { SNSConnected = value; }
		public bool ProbeConnected { get; private set; }
		public void SetProbeConnected(bool value) { ProbeConnected = value; }
		/// <summary>
		/// A separate bool beside ProbeConnected. Setting one does not change the other.
		/// </summary>
		public bool ProbeConnectionChanged { get; private set; }
		public void SetProbeConnectionChanged(bool value) { ProbeConnectionChanged = value; }
		public bool USBDeviceConnected { get; private set; }
		public void SetUSBDeviceConnected(bool value) { USBDeviceConnected = value; }
		/// <summary>
		/// A plain int, stored as given with no range check.
		/// </summary>
		public int TimebaseDacValue { get; private set; }
		public void SetTimebaseDacValue(int value) { TimebaseDacValue = value; }
		/// <summary>
		/// Typed as System.Array, so the element type is not fixed here. A reader must know it and
		/// cast, either to the concrete array type or by element.
		/// </summary>
		public Array CurrentAdjustments { get; private set; }
		public void SetCurrentAdjustments(Array value) { CurrentAdjustments = value; }
	}

	/// <summary>Pushed when a device connects or disconnects, or hardware discovery starts or ends.</summary>
	[Serializable]
	public class ConnectionEventArgs : EventArgs
	{
		/// <summary>
		/// Four of these flags repeat fields of CompleteEventArgs. ExternalMixerUSBConnected and
		/// DiscoveringHardware appear only in this pushed event.
		/// </summary>
		public bool SNSConnected { get; private set; }
		public void SetSNSConnected(bool value) { SNSConnected = value; }
		public bool ProbeConnected { get; private set; }
		public void SetProbeConnected(bool value) { ProbeConnected = value; }
		public bool ProbeConnectionChanged { get; private set; }
		public void SetProbeConnectionChanged(bool value) { ProbeConnectionChanged = value; }
		/// <summary>
		/// Only this event carries this flag.
		/// </summary>
		public bool ExternalMixerUSBConnected { get; private set; }
		public void SetExternalMixerUSBConnected(bool value) { ExternalMixerUSBConnected = value; }
		public bool USBDeviceConnected { get; private set; }
		public void SetUSBDeviceConnected(bool value) { USBDeviceConnected = value; }
		/// <summary>
		/// Only this event carries this flag. It is a bool like the connection flags, and nothing
		/// here sets it together with them.
		/// </summary>
		public bool DiscoveringHardware { get; private set; }
		public void SetDiscoveringHardware(bool value) { DiscoveringHardware = value; }
	}

	/// <summary>Pushed when a hardware state changes: reference, locks, overloads.</summary>
	[Serializable]
	public class HardwareStatusEventArgs : EventArgs
	{
		/// <summary>
		/// Same names as the flags of CompleteEventArgs from LOUnLock to ExtMixLostLOPower. Each is
		/// set on its own.
		/// </summary>
		public bool LOUnLock { get; private set; }
		public void SetLOUnLock(bool value) { LOUnLock = value; }
		public bool ExtFrequencyReferenceValid { get; private set; }
		public void SetExtFrequencyReferenceValid(bool value) { ExtFrequencyReferenceValid = value; }
		public bool ExternalFrequencyReferenceDetected { get; private set; }
		public void SetExternalFrequencyReferenceDetected(bool value) { ExternalFrequencyReferenceDetected = value; }
		/// <summary>
		/// Also a string here, as in CompleteEventArgs.
		/// </summary>
		public string SelectedFrequencyReferenceSource { get; private set; }
		public void SetSelectedFrequencyReferenceSource(string value) { SelectedFrequencyReferenceSource = value; }
		public bool FrequencyReferenceStatus { get; private set; }
		public void SetFrequencyReferenceStatus(bool value) { FrequencyReferenceStatus = value; }
		public bool ReferenceOsc1000MHzStatus { get; private set; }
		public void SetReferenceOsc1000MHzStatus(bool value) { ReferenceOsc1000MHzStatus = value; }
		public bool SecondLO4800MHzStatus { get; private set; }
		public void SetSecondLO4800MHzStatus(bool value) { SecondLO4800MHzStatus = value; }
		public bool AdcOverload { get; private set; }
		public void SetAdcOverload(bool value) { AdcOverload = value; }
		public bool BBIQInputOverload { get; private set; }
		public void SetBBIQInputOverload(bool value) { BBIQInputOverload = value; }
		public bool BBIQ100MHzDcmPllUnlock { get; private set; }
		public void SetBBIQ100MHzDcmPllUnlock(bool value) { BBIQ100MHzDcmPllUnlock = value; }
		public bool BBIQFeldsparLvdsPllUnlock { get; private set; }
		public void SetBBIQFeldsparLvdsPllUnlock(bool value) { BBIQFeldsparLvdsPllUnlock = value; }
		public bool BBIQFpgaPllUnlock { get; private set; }
		public void SetBBIQFpgaPllUnlock(bool value) { BBIQFpgaPllUnlock = value; }
		public bool CRFSourceFreqUnlock { get; private set; }
		public void SetCRFSourceFreqUnlock(bool value) { CRFSourceFreqUnlock = value; }
		public bool CRFSourceALCUnlevelled { get; private set; }
		public void SetCRFSourceALCUnlevelled(bool value) { CRFSourceALCUnlevelled = value; }
		public bool RFPreselInputOverload { get; private set; }
		public void SetRFPreselInputOverload(bool value) { RFPreselInputOverload = value; }
		public bool RFPreselRF2SwitchError { get; private set; }
		public void SetRFPreselRF2SwitchError(bool value) { RFPreselRF2SwitchError = value; }
		public bool RFPreselBypassSwitchError { get; private set; }
		public void SetRFPreselBypassSwitchError(bool value) { RFPreselBypassSwitchError = value; }
		public bool CRFSourceDACOverload { get; private set; }
		public void SetCRFSourceDACOverload(bool value) { CRFSourceDACOverload = value; }
		public bool ExtMixLostLOPower { get; private set; }
		public void SetExtMixLostLOPower(bool value) { ExtMixLostLOPower = value; }
		/// <summary>
		/// Only this pushed event has this field, which is absent from CompleteEventArgs. The list
		/// reference is kept as given and is null until set.
		/// </summary>
		public List<string> HardwareOverTemp { get; private set; }
		public void SetHardwareOverTemp(List<string> value) { HardwareOverTemp = value; }
	}

	/// <summary>Pushed when a measurement state changes: aligning, waiting for trigger.</summary>
	[Serializable]
	public class MeasurementEventArgs : EventArgs
	{
		/// <summary>
		/// The same five properties as the measurement fields of CompleteEventArgs.
		/// </summary>
		public bool Aligning { get; private set; }
		public void SetAligning(bool value) { Aligning = value; }
		public string CurrentAlignment { get; private set; }
		public void SetCurrentAlignment(string value) { CurrentAlignment = value; }
		public bool WaitingForTrigger { get; private set; }
		public void SetWaitingForTrigger(bool value) { WaitingForTrigger = value; }
		public bool SourceWaitingForTrigger { get; private set; }
		public void SetSourceWaitingForTrigger(bool value) { SourceWaitingForTrigger = value; }
		public bool SourceInControlStream { get; private set; }
		public void SetSourceInControlStream(bool value) { SourceInControlStream = value; }
	}

	/// <summary>Pushed for each request the server is about to execute.</summary>
	[Serializable]
	public class DebugInfoEventArgs : EventArgs
	{
		/// <summary>
		/// Held by interface type. A handler that needs the concrete parameters must cast them
		/// itself.
		/// </summary>
		public IPhysicsParameters2 CurrentParameters { get; private set; }
		public void SetCurrentParameters(IPhysicsParameters2 value) { CurrentParameters = value; }
		/// <summary>
		/// Carried separately from CurrentParameters. Nothing here checks that the two agree.
		/// </summary>
		public string CurrentRequestName { get; private set; }
		public void SetCurrentRequestName(string value) { CurrentRequestName = value; }
	}

	/// <summary>
	/// The args parameter is typed object, so a handler must cast it to CompleteEventArgs itself.
	/// </summary>
	public delegate void CompleteEventHandler(object sender, object args);

	/// <summary>The status pushes a client registers for.</summary>
	public interface IPhysicsStatusEventsAlgorithm3
	{
		/// <summary>
		/// Complete uses this namespace's CompleteEventHandler. The four other pushes take the
		/// plain EventHandler, so their handlers receive EventArgs and must cast to the specific
		/// args type.
		/// </summary>
		void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid);
		void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid);
		void AddConnectionEventHandler(EventHandler handler, Guid guid);
		void RemoveConnectionEventHandler(EventHandler handler, Guid guid);
		void AddHardwareStatusEventHandler(EventHandler handler, Guid guid);
		void RemoveHardwareStatusEventHandler(EventHandler handler, Guid guid);
		void AddMeasurementEventHandler(EventHandler handler, Guid guid);
		void RemoveMeasurementEventHandler(EventHandler handler, Guid guid);
		void AddPhysicsDebugEventHandler(EventHandler handler, Guid guid);
		void RemovePhysicsDebugEventHandler(EventHandler handler, Guid guid);
	}
}
