using Agilent.Physics;
using Agilent.SAPhysics.PowerServo;
using HADS.SigAcq;
using HADS.SigGen;

namespace Agilent.ObtPhysics
{
    /// <summary>What PowerServo does with the receiver: FFT, I/Q and spectrum acquisitions, peer-to-peer streams, named values.</summary>
    public partial interface IPimReceiver
    {
        /// <summary>True when the licensed hardware option (such as "PS1") is installed.</summary>
        bool HwOptionIsAvailable(string option);

        /// <summary>Symbol rate of the signal measured.</summary>
        double SymbolRate { get; set; }

        /// <summary>The IF filter of the last VSA setup.</summary>
        IFTypes IFFilterType { get; }

        /// <summary>True when the VSA setup waits for a trigger.</summary>
        bool IsInTriggerMode(int channel);

        /// <summary>Goes back to the acquisition settings SaveAcquisitionStates kept.</summary>
        void RecallAcquisitionStates();

        /// <summary>
        /// Sets up the FFT that ReadMagnitudeData acquires and that GetRawFftData and
        /// CalcPowerFromFftData then read.
        /// </summary>
        void ConfigureFFTAcquisition(FFTAcqSetting setting);

        /// <summary>Acquires the FFT of the configured acquisition with samples bins.</summary>
        void ReadMagnitudeData(ref bool overload, int samples);

        /// <summary>Bins of the last FFT, in dBm.</summary>
        void GetRawFftData(ref double[] data);

        /// <summary>Power in dBm of the last FFT in the filter at offsetFrequency from the receiver's frequency; peak: of its strongest bin.</summary>
        double CalcPowerFromFftData(double offsetFrequency, double ifbw, RxChannleFilterSetting filterSetting, int fftLength, bool peak);

        /// <summary>Sets up an I/Q acquisition; acquisitionCount is the number of I and Q values it returns.</summary>
        void ConfigIqAcquisition(IQAcqSetting setting, ref int acquisitionCount);

        /// <summary>Acquires numSamples interleaved I and Q values.</summary>
        void GetIqData(int numSamples, IQUnitsEnum iqUnits, ref double[] iqData, ref bool overload);

        /// <summary>Sets up a spectrum acquisition of resultBins bins.</summary>
        void ConfigSpectrumAcquisition(SpecAcqSettings setting, ref int resultBins);

        /// <summary>Acquires the spectrum, in dBm per bin from fStart in steps of fDelta.</summary>
        void ReadPowerSpectrum(ref double[] spectrumData, ref bool overload, ref double fStart, ref double fDelta);

        /// <summary>
        /// Peer-to-peer ports of the digitizer that PrepareMaster, StartAsync, Stop and Wait
        /// address by portIndex.
        /// </summary>
        string[] getVsaAvailablePeerToPeerPorts();

        /// <summary>Prepares the stream of a capture out of the digitizer's port.</summary>
        void PrepareMaster(PhysicsPeerToPeerDigitizerArgs args, int portIndex);

        /// <summary>Starts the stream of the port to the VISA session's memory space at offset.</summary>
        void StartAsync(int visaSessionID, short space, ulong offset, long length, int portIndex);

        /// <summary>
        /// Stops the stream of the port before it is done.
        /// </summary>
        void Stop(int portIndex);

        /// <summary>Waits until the stream of the port is done, timeout in ms (-1 without).</summary>
        void Wait(int timeout, int portIndex);

        /// <summary>Sets a named value of the module.</summary>
        void SetValue(string key, string value);

        /// <summary>
        /// Reads a named value of the module, as SetValue sets it.
        /// </summary>
        string GetValue(string key);
    }

    /// <summary>What PowerServo does with the source: ARB waveforms and playback, the PA test setup, peer-to-peer streams, license slots, named values.</summary>
    public partial interface IPimSource
    {
        /// <summary>Loads the waveform file waveformId in path as referenceName (waveformId when "").</summary>
        void LoadVsgWaveform(string referenceName, string path, string waveformId);

        /// <summary>Loads length samples from startOffset of a waveform file as referenceName (waveformId + "Short" when "").</summary>
        void LoadShortVsgWaveform(string referenceName, string path, string waveformId, long startOffset, long length);

        /// <summary>Makes a waveform whose power ramps from minPower to maxPower (dB) over duration.</summary>
        void GeneratePowerRampArb(string referenceName, double minPower, double maxPower, double duration, double sampleRate);

        /// <summary>
        /// Loads the samples as the waveform referenceName. rmsValue and scaleFactor are kept with
        /// it, as ArbInformation reports them.
        /// </summary>
        void LoadArbDoubles(string referenceName, double[] data, double sampleRate, double rmsValue, double scaleFactor);

        /// <summary>
        /// Like LoadArbDoubles, with marker bytes loaded alongside the samples.
        /// </summary>
        void LoadArbDoublesWithMarkers(string referenceName, double[] data, double sampleRate, double rmsValue, double scaleFactor, byte[] markers, int rfBlankingMarker);

        void LoadArbFloats(string referenceName, float[] data, double sampleRate, double rmsValue, double scaleFactor);

        void LoadArbShorts(string referenceName, short[] data, double sampleRate, double rmsValue, double scaleFactor);

        /// <summary>
        /// Reads back the sample rate, RMS value and scale factor stored with the waveform.
        /// </summary>
        void ArbInformation(string referenceName, ref double sampleRate, ref double rmsValue, ref double scaleFactor);

        /// <summary>
        /// Changes the stored sample rate, RMS value and scale factor without reloading the
        /// samples.
        /// </summary>
        void EditArbInformation(string referenceName, double sampleRate, double rmsValue, double scaleFactor);

        /// <summary>
        /// Reference names of the waveforms loaded.
        /// </summary>
        string[] GetCatalogContents();

        /// <summary>
        /// Removes every loaded waveform. RemoveArb removes just one.
        /// </summary>
        void ClearModulationCatalog();

        void RemoveArb(string referenceName);

        /// <summary>
        /// Trigger input that the PA test playback waits for.
        /// </summary>
        void SetupSourcePATestTriggerIn(SourceTriggerInSetting setting);

        /// <summary>
        /// Plays the loaded waveform when startEvent occurs.
        /// </summary>
        void PlayArb(string referenceName, ArbPlayStartEvent startEvent);

        /// <summary>Plays the first duration seconds of the waveform.</summary>
        void PlayArbSubSet(string referenceName, double duration, ArbPlayStartEvent startEvent);

        void PlayArbStop();

        /// <summary>
        /// Stops playback so that ResartPlayingArb can play the same waveform again.
        /// </summary>
        void StopPlayingArb();

        /// <summary>Plays the waveform StopPlayingArb stopped again.</summary>
        void ResartPlayingArb();

        /// <summary>
        /// True when the ARB is enabled.
        /// </summary>
        bool GetArbStateEnable();

        /// <summary>
        /// True when modulation is enabled.
        /// </summary>
        bool GetModulationEnable();

        /// <summary>ARB memory in bytes.</summary>
        void CheckAvailableMemory(out long availableMemory, out long allocatedMemory, out long largestMemoryBlock);

        /// <summary>Tunes the output to frequency plus offset.</summary>
        void SetTestFreq(double frequency, double offset, bool useOffset);

        /// <summary>Makes the waveform a pulse: leadTime off, then on for dutyCycle (0 to 1) of the waveform's period.</summary>
        void GeneratePulseArbSequence(string referenceName, double leadTime, double dutyCycle, bool align10MHz);

        /// <summary>Sets the source up for a PA test: output, test waveform, trigger outputs and input.</summary>
        void PATestSetupVsg(PATestVsgSetup setup, SigGenTriggerOutSetup[] triggerOut, SourceTriggerInSetting triggerIn);

        /// <summary>dB the baseband power stays below its full scale.</summary>
        void SetPowerServoHeadRoom(double headRoom);

        /// <summary>Range of the baseband power (0 to -2 * maxBasebandPower dB), the gain balance offset and the baseband power plus that offset.</summary>
        void BasebandInfo(out double maxBasebandPower, out double basebandGainBalanceOffset, out double slaveOffsetFromMaster);

        /// <summary>Output power in dBm.</summary>
        double ReadOutputPower();

        /// <summary>Changes the output (its baseband power) by targetPower - measuredPower; returns the new baseband power plus the gain balance offset.</summary>
        double AdjustOutputPower(bool servoContinue, double measuredPower, double targetPower);

        /// <summary>Output power without the baseband power, in dBm.</summary>
        double ReadRFPower();

        /// <summary>Baseband power, in dB below full scale.</summary>
        double ReadBasebandPower();

        /// <summary>
        /// Peer-to-peer ports of the source that PrepareMaster, StartAsync, Stop and Wait address
        /// by portIndex.
        /// </summary>
        string[] getVsgAvailablePeerToPeerPorts();

        /// <summary>Prepares the stream of the port into the ARB waveform args names.</summary>
        void PrepareMaster(PhysicsPeerToPeerVectorModulatorArgs args, int portIndex);

        /// <summary>Makes the source play what a peer streams to it.</summary>
        void Prepareslave();

        /// <summary>
        /// Starts the stream of the port from the VISA session's memory space at offset.
        /// </summary>
        void StartAsync(int visaSessionID, short space, ulong offset, long length, int portIndex);

        /// <summary>
        /// Stops the stream of the port before it is done.
        /// </summary>
        void Stop(int portIndex);

        /// <summary>
        /// Waits until the stream of the port is done, with timeout in ms (-1 for none).
        /// </summary>
        void Wait(int timeout, int portIndex);

        /// <summary>Locks the waveform license of the slot.</summary>
        void LockSlot(ushort slotIndex);

        /// <summary>
        /// Reads the waveform id, file name, description and notes of the license slot.
        /// </summary>
        void ReadSlot(ushort slotIndex, out string waveformIdentifier, out string fileName, out string description, out string notes);

        /// <summary>Takes the slot's license file from the directory again.</summary>
        void RestoreSlot(ushort slotIndex, string directoryName);

        /// <summary>
        /// Puts the license file for the waveform into the slot.
        /// </summary>
        void UpdateSlot(ushort slotIndex, string fileName, string waveformIdentifier);

        /// <summary>One line per used license slot.</summary>
        string Summary();

        /// <summary>
        /// Sets a named value of the source.
        /// </summary>
        void SetValue(string key, string value);

        /// <summary>
        /// Reads a named value of the source, as SetValue sets it.
        /// </summary>
        string GetValue(string key);
    }
}
