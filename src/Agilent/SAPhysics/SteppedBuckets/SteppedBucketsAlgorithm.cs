/*
 * Runs a spectrum measurement on a power spectral engine and returns detector traces with the
 * achieved bandwidth, bucket count and sweep time. A zero span gives a power-versus-time trace
 * instead, and any other span gives a stepped sweep. PreviewAcquisition turns the requested RBW,
 * sweep time, span and bucket count into a sample rate, decimation, channel filter and time
 * estimate. LockedPreviewSettings only reports that result, while Execute stores it through
 * SyncWithInputs before ConfigureHardware sets up triggers, gate and detectors and waits for data.
 * Execute, ConfigureHardware, SyncWithInputs, the sweep methods and the output-buffer methods pass
 * state through the m_Inputs clone and the m_Actual*, m_spectrum* and bucket-count fields, so they
 * depend on being called in that order. Clients subscribe to complete, new-data, trigger and
 * wait-for-trigger notifications, held in four delegate-keyed hashtables guarded by a lock on this
 * object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting;
using System.Diagnostics;

using Agilent.Physics;
using Agilent.Physics.Logging;
using Agilent.SAPhysics;
using Agilent.SAPhysics.PowerRanging;
using Agilent.SAPhysics.DataMarshalling;

using HADS;
using HADS.SigAcq;

using Keysight.M9000.PowerSpectralEngine;

using SparTriggerSource = Agilent.Physics.TriggerSource;
using TriggerSource = Keysight.M9000.PowerSpectralEngine.TriggerSource;

namespace Agilent.SAPhysics.SteppedBuckets
{
    // Alogrithm that performs stepped buckets sweep.
    public class SteppedBucketsAlgorithm : PhysicsBaseMeasurementAlgorithm, ISteppedBucketsEventsAlgorithm
    {
        // Flags to specify the current status of the Algorithm/State Engine
        [Flags]
        private enum SteppedBucketsStatus
        {
            /// <summary>
            /// Each stage has its own power-of-two bit, so several stages can be OR-ed into
            /// m_AlgorithmStatus at once, as SyncWithInputs does with |=. Idle is zero, so it only
            /// means that no bit is set.
            /// </summary>
            Idle = 0x00,
            Execute = 0x01,
            PrepareRoles = 0x02,
            CheckResourceAvailability = 0x04,
            SyncWithInputs = 0x08,
            DoSweepWithoutError = 0x10, 	//[M-SweptSHLiHardware]add for error handling
            DoSweepSegmentAcquisition = 0x20,	//[M-SweptSHLiHardware]add for acquisition
        }
        private enum Detectors : int
        {
            Detector1 = 0x0,
            Detector2 = 0x1,
            Detector3 = 0x2,
            Detector4 = 0x3
        }

        // Inputs are stored here.
        private SteppedBucketsParameters m_Inputs = null;

        // Power and mixer settings
        private double m_rmsPower;
        private double m_peak2avg;
        private double m_mixerOffset;

        // Outputs here.
        private CompleteEventArgs m_Outputs;
        /// <summary>
        /// Execute points this at the same object as m_Outputs, so incremental and complete results
        /// written through either field end up in one result object.
        /// </summary>
        private NewDataEventArgs m_IncrementalOutputs;

        //Over-range indicator
        private bool m_AdcOverload = false;

        //Trigger configuration
        private HADS.SigAcq.SacqTriggerConfig m_TrigConfig;

        // Buffers/Memory
        private System.Type m_DataType;

        /// <summary>
        /// These arrays are allocated again on every double-format output. Each is sized by the
        /// matching m_DetectorNBucketsProcessed count and then passed to the result object's
        /// SetData calls.
        /// </summary>
        private double[] m_Detector1OutputData;           // Detector 1 data. Used when DataType is DataType.Double_PrecisionFloatingPoint  
        private double[] m_Detector2OutputData;           // Detector 2 data. Used when DataType is DataType.Double_PrecisionFloatingPoint  
        private double[] m_Detector3OutputData;           // Detector 3 data. Used when DataType is DataType.Double_PrecisionFloatingPoint  

        /// <summary>
        /// Unlike the double arrays, these are kept between runs and reallocated only when null or
        /// when their length no longer equals the matching bucket count.
        /// </summary>
        private float[] m_Detector1OutputDataFloat;       // Detector 1 data. Used when DataType is DataType.Single_PrecisionFloatingPoint
        private float[] m_Detector2OutputDataFloat;       // Detector 2 data. Used when DataType is DataType.Single_PrecisionFloatingPoint
        private float[] m_Detector3OutputDataFloat;       // Detector 3 data. Used when DataType is DataType.Single_PrecisionFloatingPoint

        // PSE objects
        private ISteppedSpectrum3 m_PSE;
        /// <summary>
        /// A separate engine object used only when the span is zero. DoZeroSpan gives it the same
        /// data adapter as m_PSE before presetting it.
        /// </summary>
        private ZeroSpan m_PSEZero;
        private bool m_PseIfDither = false;
        /// <summary>
        /// Set to zero at the start of every stepped sweep and every zero-span run. DoSteppedSweep
        /// passes it on to DoPseMeasurement.
        /// </summary>
        private int m_AcquisitionID = 0;
        private double m_ActualResolutionBW;
        /// <summary>
        /// The requested bucket count (DataAmount) once PreviewAcquisition has accepted it. This is
        /// the number of points clients get back, while m_PseBuckets may be larger.
        /// </summary>
        private int m_ActualAcquisitionPoints;
        /// <summary>
        /// The number of points the engine is asked for, or reports back in zero span.
        /// DoPseMeasurement can raise it above m_ActualAcquisitionPoints for narrow spans, and the
        /// extra buckets are trimmed equally from both ends once the data arrives.
        /// </summary>
        private int m_PseBuckets;
        private double m_ActualAcquisitionTime;
        /// <summary>
        /// The sample rate, total sample count, decimation and channel-filter values are written
        /// only by PreviewAcquisition. That happens only when it accepts the settings with
        /// previewOnly false.
        /// </summary>
        private double m_sampleRate;
        private int m_samples;
        private int m_decimation;
        private double m_chanFilterBW;
        private double m_chanFilterAlpha;
        private ChannelFilterShapeEnum m_chanFilterShape;

        /// <summary>
        /// The per-detector count of values copied out to clients. The starting value holds only
        /// until a sweep runs: DoSteppedSweep sets all three to DataAmount and DoZeroSpan sets
        /// detector 1's. The output methods loop over exactly this many entries of the matching
        /// m_spectrum array, so that array must be at least this long.
        /// </summary>
        private int m_Detector1BucketsProcessed = 1001;	//[M-SweptSHLiHardware] add for bucket rework
        private int m_Detector2BucketsProcessed = 1001;	//[M-SweptSHLiHardware] add for bucket rework
        private int m_Detector3BucketsProcessed = 1001;	//[M-SweptSHLiHardware] add for bucket rework
        private SteppedBucketsStatus m_AlgorithmStatus;
        /// <summary>
        /// The raw traces from the engine, one float per bucket in dBm. Each is reallocated at
        /// m_PseBuckets length every run. After a widened sweep the wanted centre buckets are moved
        /// to the front, so indices 0 to DataAmount-1 are what gets reported.
        /// </summary>
        private float[] m_spectrum;
        private float[] m_spectrumDet2;
        private float[] m_spectrumDet3;

        // Thread Variables
        protected string m_RequestName;
        /// <summary>
        /// Built once in the constructor. SetupTriggerEventDelegates hands them to the receiver,
        /// which then raises this algorithm's trigger and wait-for-trigger events through
        /// FireTrigger and FireWaitForTrigger.
        /// </summary>
        private HADS.SigAcq.FireWaitForTriggerDelegate m_FireWaitForTriggerDelegate;
        private HADS.SigAcq.FireTriggerDelegate m_FireTriggerDelegate;
        /// <summary>
        /// A bit mask of every engine detector enabled for the current stepped sweep.
        /// DoPseMeasurement builds it, and GetSpectrumDataforDector masks each read with it.
        /// </summary>
        private Keysight.M9000.PowerSpectralEngine.Detectors accumPseDetectors;

        // Event subscribers
        private Hashtable m_CompleteEventsHashtable;
        /// <summary>
        /// Each of the four subscriber tables maps a handler delegate to the Guid of the request it
        /// registered for. The tables are created on the first add and guarded by lock(this). A
        /// handler whose Guid differs from m_Inputs.Guid is skipped unless the event filter level
        /// is None.
        /// </summary>
        private Hashtable m_NewDataEventsHashtable;
        private Hashtable m_TriggerEventsHashtable;
        private Hashtable m_WaitForTriggerEventsHashtable;

        #region Constructor
        //[M-SweptSHLiHardware] Add for swept sh_li hardware
        public SteppedBucketsAlgorithm(PhysicsServer server)
            : base(server)
        {
            // The wait-for-trigger handler is created once, so the same delegate instance is the
            // hashtable key that AddEventHandlers adds and Cleanup later removes.
            m_waitForTriggerHandler = new WaitForTriggerEventHandler(OnWaitingForTrigger);
            m_FireWaitForTriggerDelegate = new FireWaitForTriggerDelegate(FireWaitForTrigger);
            m_FireTriggerDelegate = new FireTriggerDelegate(FireTrigger);
            m_TrigConfig = new HADS.SigAcq.SacqTriggerConfig();
            // The stepped engine and the zero-span engine are created once here and reused by
            // every Execute call, so settings left by one run stay until the next Preset.
            m_PSE = new SteppedSpectrum();
            m_PSEZero = new ZeroSpan();
        }
        #endregion

        #region Preview Methods
        // Previews the settings specified by the given inputs.
        protected override EventArgs LockedPreviewSettings(IPhysicsParameters parameters)
        {
            // Works on a clone so a preview never changes the caller's parameter object. The
            // parameters are expected to be SteppedBucketsParameters.
            SteppedBucketsParameters Inputs = (parameters as SteppedBucketsParameters).Clone() as SteppedBucketsParameters;

            CompleteEventArgs outputs = new CompleteEventArgs();
            try
            {
                // A missing or non-modular front-end setup is logged as critical and reported as a
                // hardware fault, but the preview still goes on and computes its numbers.
                if (Inputs.FrontEndSetup == null ||
                    (!(Inputs.FrontEndSetup is ModularFrontEndSetup)))
                {
                    string faultString = "SteppedBucketsAlgorithm - Preview found unusable FrontEndSetup";
                    Agilent.Physics.Logging.PhysicsTrace.Trace(
                        System.Diagnostics.TraceEventType.Critical, faultString);
                    insertError(Agilent.Physics.ReportEnumType.HardwareFault,
                        faultString);
                }

                double previewBw;
                double previewAcqTime;
                int previewBins;
                // With previewOnly false, PreviewAcquisition also writes the m_Actual* and
                // channel-filter fields when it accepts the settings. A preview therefore changes
                // the values that a later simulated Execute reports through
                // SetOutputsForSimulation.
                bool previewOnly = false;
                if (PreviewAcquisition(Inputs, previewOnly,
                    out previewBw, out previewAcqTime, out previewBins))
                {
                    // A true result means a sample rate was found that realises the RBW, so the
                    // preview reports the bucket count, estimated sweep time and achieved RBW it
                    // computed.
                    outputs.SetNumberOfBuckets(
                        previewBins);
                    outputs.SetEquivalentSweepTime(previewAcqTime);
                    outputs.SetActualResolutionBW(previewBw);
                }
                else
                {
                    // When the RBW cannot be realised, for example above 160 MHz or too wide for
                    // the sweep rate, all three results are reported as zero rather than as
                    // partial values.
                    outputs.SetNumberOfBuckets(0);
                    outputs.SetEquivalentSweepTime(0);
                    outputs.SetActualResolutionBW(0);
                }

            }
            catch (Exception caughtException)
            {
                // Exceptions are both traced and recorded as hardware faults. The returned outputs
                // keep only what had been set before the failure.
                Agilent.Physics.Logging.PhysicsTrace.TraceException(
                    "SteppedBucketsAlgorithm.LockedPreviewSettings()",
                    caughtException);
                insertError(Agilent.Physics.ReportEnumType.HardwareFault,
                    "SteppedBucketsAlgorithm.LockedPreviewSettings() - " +
                    caughtException.Message.ToString());
            }
            return outputs;
        }

        // Previews the settings specified by the given inputs.
        protected bool PreviewAcquisition(Agilent.Physics.IPhysicsParameters parameters,
            bool previewOnly,
            out double previewBw,
            out double previewAcqTime,
            out int previewBins)
        {
            // Returns true only from the three inner branches that set largeRbwRado3k. An RBW
            // above 160 MHz, above 80% of the available rate, or with no whole sample per step
            // returns false. Every out value is assigned on every path.
            SteppedBucketsParameters pp = parameters as SteppedBucketsParameters;

            //Unroll some stuff
            RBWType rbwtype = pp.RBWType;
            double rbw = pp.ResolutionBW;
            double sweepTime = pp.SweepTime;

            // The band edges of the requested span. Only the legacy sweep-time branch uses them,
            // and only to get the span width back.
            double beginFrequency = pp.CenterFrequency - (pp.Span / 2.0);
            double endFrequency = pp.CenterFrequency + (pp.Span / 2.0);

            // consider the number of buckets we need to make
            previewBins = pp.DataAmount;
            // N buckets have N-1 gaps between them. The count is clamped to at least one, so a
            // DataAmount of 0 or 1 still gives a finite rate.
            int tmpAcqPoints = previewBins - 1;
            if (tmpAcqPoints < 1)
            {
                tmpAcqPoints = 1;
            }
            // This holds steps per second. For example, 1001 buckets in a 0.01 s sweep give 1000 /
            // 0.01 = 100000.
            double minSweepTime = (double)tmpAcqPoints / pp.SweepTime;

            // Computes the whole samples per step that fit under a 200 MHz total rate, and the
            // rate that follows from them. At 100000 steps per second, floor(2e8 / 1e5) = 2000
            // samples and 2000 x 1e5 = 2e8 Hz. At 3e7 steps per second, only 6 samples fit, giving
            // 1.8e8 Hz.
            int maxSamples = (int)Math.Floor(2.0e8 /
                minSweepTime);
            double maxSampleRate = maxSamples * minSweepTime;

            // this is the sample rate that the x4 FPGA can process with 160MHz
            // MRBW (leaves max instantaneous 20% of the normal max of 200MHz)
            double sampleRateWith16MHzMrbwMax = maxSampleRate / 1.25;

            // This flag is the method's return value. It starts false and is set true only where a
            // branch accepts the RBW. The default Gaussian shape and an alpha of 0.5 apply unless
            // a branch overrides them.
            bool largeRbwRado3k = false;
            ChannelFilterShapeEnum rado3kShape = ChannelFilterShapeEnum.RectangularGaussian;
            double rado3kAlpha = 0.5;

            // An RBW above 160 MHz is rejected. The preview then reports 160 MHz with one sample
            // at 200 MHz, and the method returns false.
            if (rbw > 160.0e6)
            {
                // maximum RBW which we could at all make is 160MHz
                // if someone needs more they should slow down the sweep!
                largeRbwRado3k = false;
                rado3kShape = ChannelFilterShapeEnum.RootRaisedCosine;
                maxSampleRate = 200.0e6;
                maxSamples = 1;
                previewBw = 160.0e6;
            }
            // maximum RBW check and correction
            else if (rbw > sampleRateWith16MHzMrbwMax)	//sampling Rate
            {
                // An RBW above 80% of the available rate is also rejected, and that 80% ceiling is
                // reported as the bandwidth. For example, at 3e7 steps per second the rate is
                // 1.8e8, so any RBW above 1.44e8 lands here.
                largeRbwRado3k = false;
                rado3kShape = ChannelFilterShapeEnum.RootRaisedCosine;
                maxSampleRate = maxSampleRate;
                maxSamples = maxSamples;
                previewBw = sampleRateWith16MHzMrbwMax;
            }
            else if (maxSamples <= 0)
            {
                // Reached when there is not even one whole sample per step. It is treated like the
                // oversize-RBW case: 160 MHz is reported and the method returns false.
                largeRbwRado3k = false;
                rado3kShape = ChannelFilterShapeEnum.RootRaisedCosine;
                maxSampleRate = 200.0e6;
                maxSamples = 1;
                previewBw = 160.0e6;
            }
            else
            {
                double maxSampleWidthBw;
                // The RBW type chooses the channel shape and how many multiples of the RBW the
                // sampled width must cover. Normal, FFT and unknown types use 4 with a Gaussian
                // shape, while Channel uses 1.25 with a root-raised-cosine shape.
                switch (rbwtype)
                {
                    case RBWType.Normal:
                        {
                            rado3kShape =
                                ChannelFilterShapeEnum.RectangularGaussian;
                            maxSampleWidthBw = 4.0;
                            break;
                        }
                    case RBWType.FFT:
                        {
                            rado3kShape =
                                ChannelFilterShapeEnum.RectangularGaussian;
                            maxSampleWidthBw = 4.0;
                            break;
                        }
                    case RBWType.Channel:
                        {
                            rado3kShape =
                                ChannelFilterShapeEnum.RootRaisedCosine;
                            maxSampleWidthBw = 1.25;
                            break;
                        }
                    default:
                        {
                            rado3kShape =
                                ChannelFilterShapeEnum.RectangularGaussian;
                            maxSampleWidthBw = 4.0;
                            break;
                        }
                }

                // RBW x max sample bw
                double totalSampleWidth = rbw * maxSampleWidthBw;
                // is it smaller than real-time?
                if ((rbwtype == RBWType.Normal) &&
                    (totalSampleWidth > maxSampleRate) &&
                    ((rbw / 0.387) < maxSampleRate))
                {
                    // mRbw = .387 x rr_rbw

                    largeRbwRado3k = true;
                    maxSampleRate = maxSampleRate;
                    // A Normal RBW whose 4x width exceeds the rate, but whose RBW / 0.387 still
                    // fits, keeps the Gaussian shape at the full rate. For example, 60 MHz at 2e8
                    // Hz gives 240 MHz > 200 MHz, while 60e6 / 0.387 ≈ 155 MHz < 200 MHz.
                    previewBw = rbw;
                    maxSamples = maxSamples;
                }
                else if (totalSampleWidth > maxSampleRate)
                {
                    // Since we don't have RBW shapes for rr_rbw/rr_last, we
                    // have to use the RECTANGULAR shape.
                    largeRbwRado3k = true;
                    // Any other RBW too wide for the rate falls back to a rectangular filter at
                    // the full rate, with alpha = 1 - RBW / rate. For example, a 100 MHz Normal
                    // RBW at 2e8 Hz fails the 0.387 test (≈258 MHz) and gets alpha 0.5.
                    rado3kShape = ChannelFilterShapeEnum.Rectangular;
                    maxSampleRate = maxSampleRate;
                    previewBw = rbw;
                    maxSamples = maxSamples;
                    double largeRbwAlpha = rbw / maxSampleRate;
                    rado3kAlpha = 1.0 - largeRbwAlpha;
                }
                else
                {
                    previewBw = rbw;
                    // For a narrow RBW, picks the fewest samples per step that cover
                    // maxSampleWidthBw x RBW. With a 1 MHz Normal RBW and 100000 steps per second,
                    // ceil(4e6 / 1e5) = 40 samples, and the rate drops to 40 x 1e5 = 4 MHz.
                    int idealNumberOfSamples = (int)Math.Ceiling(previewBw * maxSampleWidthBw /
                        minSweepTime);
                    // make sure we are set to at least 1 sample
                    if (idealNumberOfSamples < 1)
                    {
                        // Keeps at least one sample per step when the RBW is zero or so small that
                        // the ceiling gives nothing.
                        idealNumberOfSamples = 1;
                    }
                    maxSampleRate = idealNumberOfSamples * minSweepTime;
                    maxSamples = idealNumberOfSamples;
                    largeRbwRado3k = true;
                }
            }

            // calculate the unrefined acquisition time
            if (largeRbwRado3k)
            {
                // Accepted settings keep the requested sweep time as it is. Rejected ones derive
                // it as samples x steps / rate, for example 1 x 1000 / 2e8 = 5 µs.
                previewAcqTime = sweepTime;
            }
            else
            {
                previewAcqTime = (double)maxSamples * (double)tmpAcqPoints / maxSampleRate;
            }
            // The total samples across all buckets, for example 40 x 1001 = 40040. It is stored as
            // m_samples when the settings are accepted.
            int tmpPoints = maxSamples * previewBins;

            // Update the Receiver units if we are approved
            if (largeRbwRado3k && !previewOnly)
            {
                //[M-SweptSHLiHardware]add for compute actulResolutionBW and actualAcquisitionTime
                m_ActualResolutionBW = previewBw;
                // These timing fields get the non-legacy estimate here. When the legacy rule below
                // changes previewAcqTime, SyncWithInputs later copies the final value over
                // m_ActualAcquisitionTime.
                m_ActualAcquisitionTime = previewAcqTime;	//[M-SweptSHLiHardware]add for compute actulResolutionBW and actualAcquisitionTime
                m_ActualAcquisitionPoints = previewBins;	//[M-SweptSHLiHardware] add for bucket rework

                // Records how the RBW is realised. In the 1 MHz example this is a 4 MHz rate,
                // 40040 samples, decimation 40, a Gaussian shape, a 1 MHz filter bandwidth and
                // alpha 0.5.
                m_sampleRate = maxSampleRate;
                m_samples = tmpPoints;
                m_decimation = maxSamples;
                m_chanFilterShape = rado3kShape;
                m_chanFilterBW = previewBw;
                m_chanFilterAlpha = rado3kAlpha;
            }

            // The legacy rule replaces only the time estimate, using a model built from guard
            // bands, FFT sizes, processing and overhead time. The return value, bandwidth and
            // bucket count are left as the code above set them.
            if (pp.AutoSweepTime == AutoSweepTimeRule.Legacy)
            {		///[M-SweptSHLiHardware]Modify the compute of AcquisitionTime
                int NumberOfMeasuredPoints = pp.DataAmount;
                double frequencySpan = endFrequency - beginFrequency;
                // The frequency step per measured point. For example, 10 MHz over 1001 points
                // gives 1e4 Hz, and fPreStopFrequency adds one more step to reach 1.001e7 Hz.
                double ddFreq = frequencySpan / (NumberOfMeasuredPoints - 1);
                double fPreStopFrequency = frequencySpan + ddFreq;


                // The guard factor, multiplier and safety percentage depend on the RBW type. FFT
                // and unknown types use 1 for all three, so their estimate scales with the plain
                // RBW.
                double AnalogFilterBW = 160.0e6;
                double guardUp = 4.12;
                double loMultiplierEstimated, loMultEstGuardBandPSA2c, guardUpSafetyPercentage;

                switch (rbwtype)
                {
                    case RBWType.Normal:
                        {
                            guardUp = 4.12;
                            loMultEstGuardBandPSA2c = 2.21534968;
                            guardUpSafetyPercentage = 1.0574854450540256;
                            loMultiplierEstimated = rbw * guardUpSafetyPercentage;
                            break;
                        }
                    case RBWType.Channel:
                        {
                            guardUp = 2.56;
                            loMultEstGuardBandPSA2c = 3.81935963;
                            guardUpSafetyPercentage = 1.012896071148681;
                            loMultiplierEstimated = rbw * guardUpSafetyPercentage;
                            break;
                        }
                    default:
                        {
                            guardUp = 1;
                            loMultEstGuardBandPSA2c = 1;
                            guardUpSafetyPercentage = 1;
                            loMultiplierEstimated = rbw;
                            break;
                        }
                }

                // The usable bandwidth inside the 160 MHz analog filter once the guard band is
                // removed. For a 1 MHz Normal RBW this is 160e6 - 1.0574854e6 x 4.12 ≈ 155.64 MHz.
                double guardBwEstimated = AnalogFilterBW - loMultiplierEstimated * guardUp;
                double loMultGuard1Estimated = 2.0e8 / guardBwEstimated;
                // guardBw x (2e8 / guardBw) gives back 2e8, apart from rounding, whenever the
                // guard bandwidth is non-zero.
                double sampleRateEstimated = guardBwEstimated * loMultGuard1Estimated;

                // How many guard-band-wide segments the span needs. In the running example,
                // ceil(1.001e7 / 155.64e6) = 1.
                long setNumberGuardBand1Estimated = (long)Math.Ceiling(fPreStopFrequency / guardBwEstimated);
                // The data length per segment before rounding. ceil(2.21534968 x 2e8 /
                // 1.0574854e6) = 419, which the loop below raises to the next power of two, 512.
                long setNumberOfDataEstimated = (long)Math.Ceiling(loMultEstGuardBandPSA2c * sampleRateEstimated / loMultiplierEstimated);
                long setNumberOfDataEstimated1 = 1;
                while (setNumberOfDataEstimated1 < setNumberOfDataEstimated)
                    setNumberOfDataEstimated1 *= 2;
                setNumberOfDataEstimated = setNumberOfDataEstimated1;

                // The data points per bucket, forced odd. For example, 512 x 1 / 1001 rounds up to
                // 1, which is already odd, while a result of 4 would become 5.
                long setNumberOfDataPerBucketEstimated = (long)Math.Ceiling(Convert.ToDouble(setNumberOfDataEstimated * setNumberGuardBand1Estimated) / Convert.ToDouble(NumberOfMeasuredPoints));
                if (setNumberOfDataPerBucketEstimated % 2 == 0)
                    setNumberOfDataPerBucketEstimated += 1;

                double applyNum = setNumberGuardBand1Estimated;
                double purePreStopFrequency,difFreq,applySampRateEstimated;
                // Searches for the smallest segment count applyNum whose segment fits under both
                // 2e8 Hz and the guard bandwidth, adding one segment after each failed pass. The
                // continue and break repeat the loop's own condition, so that condition alone
                // decides when to stop.
                do
                {
                    double timePerDataEstimated = ddFreq / setNumberOfDataPerBucketEstimated;


                    purePreStopFrequency = fPreStopFrequency / applyNum;
                    // Computes the samples needed to cover one segment at timePerDataEstimated
                    // spacing, plus one, then snaps the segment width to that whole count. In the
                    // example, 1.001e7 / 1e4 = 1001, giving 1002 samples and a snapped width of
                    // 1001 x 1e4 = 1.001e7 Hz.
                    long NumberOfRepeat1Estimated = 1 + (long)Math.Ceiling(purePreStopFrequency / timePerDataEstimated);
                    purePreStopFrequency = (NumberOfRepeat1Estimated - 1) * timePerDataEstimated;
                    long applySize = 1;
                    // Rounds up to the next power of two, 1024 for 1002. The size is doubled once
                    // more when dividing by the LO multiplier leaves it short: 1024 / 1.285 ≈ 797
                    // < 1002, so it becomes 2048.
                    while (applySize < Convert.ToInt64(NumberOfRepeat1Estimated))
                        applySize <<= 1;
                    long adfSize = applySize;
                    if (adfSize / loMultGuard1Estimated < NumberOfRepeat1Estimated)
                        adfSize = adfSize * 2;
                    
                    // The implied sample rate is 1.001e7 x 2048 / 1001 = 2.048e7 Hz. That is under
                    // 2e8, and the width is under 155.64 MHz, so one segment is enough.
                    applySampRateEstimated = purePreStopFrequency* (double)adfSize / (double)(NumberOfRepeat1Estimated - 1);
                    if (applySampRateEstimated > 2.0e8 || purePreStopFrequency > guardBwEstimated)
                    {
                        applyNum += 1;
                        continue;
                    }
                    else
                        break;

                } while (applySampRateEstimated > 2.0e8 || purePreStopFrequency > guardBwEstimated);

                // When the span is narrower than the estimated multiplier, the multiplier is
                // rescaled from the span, so the sample count below follows the narrow span.
                if (frequencySpan < loMultiplierEstimated)
                {
                    loMultiplierEstimated = frequencySpan * (loMultGuard1Estimated - 1) / guardUp;
                }

                // The samples per FFT. In the example, ceil(2.21534968 / 1.0574854e6 x 2.048e7) =
                // ceil(42.9) = 43.
                int numberOfSamples = (int)Math.Ceiling(loMultEstGuardBandPSA2c / loMultiplierEstimated * applySampRateEstimated);
                // A whole number of averaging steps taken from the RBW/VBW ratio. With the VBW
                // equal to the RBW, (int)(1.3 + 0.38) = 1, and the value grows by 0.38 per unit of
                // ratio, so a ratio of 10 gives 5.
                int numberOfSteps = (int)(1.3 + 0.38 * rbw/pp.VideoBW1);
                int isIFdither = 0;
                double marginTime = (long)Math.Ceiling((double)numberOfSamples * (double)numberOfSteps - ((double)numberOfSteps - 1) * numberOfSamples * (double)isIFdither / 100.0) / applySampRateEstimated;
                previewAcqTime = marginTime * applyNum;
                //measuredTime is not computed yet .till now, we can compute the max of measure time.

                double measuredTime = 0.0;
                // The capture time: steps x segments, truncated to an int, times 1.83/RBW + 0.5
                // ms. In the example, 1 x 1 x (1.83e-6 + 0.0005) ≈ 0.000502 s.
                measuredTime = (int)((int)(1.3 + 0.38 * rbw / pp.VideoBW1) * applyNum) * (1.83 / rbw + 0.0005);

                //////////////////////////////////////////////////////////////////
                //overheadTime is not computed.but we give a max of the overheadTime.in the temprole hardware
                double overheadTime = 0.013;

                //processingtime
                double everyBwPerData = frequencySpan / applyNum;
                double sqrtTwo = Math.Sqrt(2);
                // The approximate engine bucket count per segment. In the example, 1e7 / 1e6 x
                // 1.83 x 10 x √2 ≈ 258.8.
                double bucketOfPse = everyBwPerData / rbw * 1.83 * 10.0 * sqrtTwo;
                double aDivider = 4.18E-5;
                // Processing time grows as n/1024 times the base-1024 log of n, divided by the
                // number of processor cores. For 258.8 buckets this is about 8.47e-6 / cores
                // seconds, roughly 2.1e-6 s on four cores.
                double processingtime = bucketOfPse / 1024.0 * (Math.Log(bucketOfPse) / Math.Log(1024)) * (aDivider / System.Environment.ProcessorCount);
                // pse fft time;
                double pseFftTime = (int)((int)(1.3 + 0.38 * rbw / pp.VideoBW1) * applyNum);
                // Adds processing per FFT, 13 ms of overhead per segment, a fixed 2 ms and the
                // capture time. The example totals about 0.0155 s.
                double estimatedTime = processingtime * pseFftTime + overheadTime * applyNum + 0.002 + measuredTime;
                previewAcqTime = estimatedTime;

                // Any frequency conversion mode other than Full doubles the estimate, giving 0.031
                // s in the example.
                if (pp.FreqConversion != FreqConversionMode.Full)
                    previewAcqTime = 2 * estimatedTime;
                if (pp.LODither)
                {
                    // LO dither makes the time 2 x the current value + 3 x the base estimate. That
                    // is 5 x 0.0155 ≈ 0.0775 s with Full conversion, and 7 x the base otherwise.
                    previewAcqTime = previewAcqTime + (previewAcqTime + 3 * estimatedTime);
                }
            }

            // True means the RBW, sweep time and bucket count can be realised together.
            // SyncWithInputs turns false into a failed setup, which makes Execute throw.
            return largeRbwRado3k;
        }
        #endregion



        #region Power Sweep Methods
        // Executes this "algorithm" (Trigger sequence synthesizer)
        public override void Execute(IPhysicsParameters parameters)
        {
            try
            {
                // Execute works on its own clone, so later changes to the caller's parameters do
                // not affect this run. Every later step reads m_Inputs.
                m_Inputs = (SteppedBucketsParameters)((ICloneable)parameters).Clone();

                m_Outputs = new CompleteEventArgs();
                // Incremental and complete results are the same object for this algorithm.
                m_IncrementalOutputs = m_Outputs;

                // The default data source uses the real receiver, and any other location type uses
                // the virtual receiver. The choice is made fresh on every Execute.
                if (m_Inputs.DataSourceLocationType == DataSource.LocationType.Default)
                {
                    m_Receiver = m_realReceiver;
                }
                else
                {
                    m_Receiver = m_virtualReceiver;
                }

                // if ReceiverMode == Receiver Hardware:
                // no simulation mode only need to adjust inputs
                if (!m_Receiver.IsSimulation)
                {
                    // Only a non-simulated receiver reaches the hardware. A false return means the
                    // settings could not be realised, and the exception is turned into a fault
                    // report with empty data below.
                    if (!ConfigureHardware())
                    {
                        throw new Exception("Resolution bandwidth, sweep time and number of buckets cannot be set up together");
                    }
                }

                //add algorithm for setting output properly when simulated
                SetOutputsForSimulation(m_Outputs);
            }
            catch (Exception caughtException)
            {
                Agilent.Physics.Logging.PhysicsTrace.TraceException(
                    "SweptBucketsAlgorithm.Execute()", caughtException);
                insertError(Agilent.Physics.ReportEnumType.HardwareFault,
                    "SweptBucketsAlgorithm.Execute() - " +
                    caughtException.Message.ToString());

                // On failure all three traces are cleared and the bucket count is set to zero, so
                // the failed result carries no trace data.
                m_Outputs.SetData1(null);
                m_Outputs.SetData2(null);
                m_Outputs.SetData3(null);
                m_Outputs.SetNumberOfBuckets(0);
                // Makes the next hardware Execute run the preview, signal-path and receiver setup
                // again instead of reusing the last sync.
                SyncWithHWRequired = true;
            }
            finally
            {
                //Cleanup handlers
                Cleanup();
                // The finally block runs on success, abort and failure alike. Cleanup removes the
                // wait-for-trigger handler, then error info, request ID and the ADC over-range
                // flag are stamped before the result is published as m_returnData.
                m_Outputs.setInformation(
                    RetrieveErrorInfo());
                m_Outputs.SetRequestID(
                    m_Inputs.RequestID);
                m_Outputs.SetADCOverRange(
                    m_AdcOverload);
                m_returnData = m_Outputs;
            }
        }

        public override void FireComplete()
        {
            // Publishes the last Execute result to the complete-event subscribers.
            FireComplete(this, m_Outputs);
        }

        private void Cleanup()
        {
            RemoveEventHandlers();
        }

        private void RemoveEventHandlers()
        {
            // Uses the same delegate instance and request Guid as AddEventHandlers. Removing is
            // harmless when nothing was added, for example when Execute ran on a simulated
            // receiver.
            RemoveWaitForTriggerEventHandler(
                m_waitForTriggerHandler,
                m_Inputs.Guid);
        }

        private void AddEventHandlers()
        {
            AddWaitForTriggerEventHandler(
                m_waitForTriggerHandler,
                m_Inputs.Guid);
        }

        // To be called after AdjustInputParameters and SyncWithInputs
        private void SetupDataBuffers()
        {
            // Called after SyncWithInputs. Records the element type for the requested format,
            // which is double for anything but single precision. For client-side buffers, each
            // buffer that fails verification is dropped rather than failing the run.
            bool ok = true;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Determine DataType to allocate the *Data* arrays
            switch (m_Inputs.DataFormat)
            {
                case DataFormat.Double_PrecisionFloatingPoint:
                    m_DataType = typeof(double);
                    break;
                case DataFormat.Single_PrecisionFloatingPoint:
                    m_DataType = typeof(float);
                    break;
                default:
                    m_DataType = typeof(double);
                    break;
            }

            // Check the correctness of the ClientBuffers if we are in ClientSide operation
            if (m_Inputs.DataFormat == DataFormat.ClientSideBuffers)
            {
                // We will proceed to the algorithm if at least one client buffer has been removed!!!!
                // Note: This is specific to accessories.
                //    We need to continue if a row has been deleted (unmounted accessories)

                for (
                    int i = m_Inputs.DataMarshallingObject.ClientBuffers.Count - 1; 
                    i >= 0; 
                    i--)
                {
                    // Walks from the last index down, so RemoveBuffer(i) cannot shift an unchecked
                    // buffer into an index that has already been visited.
                    if (!VerifyClientSideBuffer(
                            m_Inputs.DataMarshallingObject.GetBuffer(i),
                            m_Inputs.DataAmount,
                            i,
                            ref sb))
                    {
                        ok = false;
                        sb.AppendLine(
                            "Removing ClientSideBuffer " + 
                            i.ToString() + 
                            " from the DataMarshallingObject");

                        // Dont' HARD error out, just remove the buffer
                        m_Inputs.DataMarshallingObject.RemoveBuffer(i);
                    }
                }
                // All removal messages are collected and reported once, as a single software-bug
                // entry.
                if(!ok)
                    this.insertError(ReportEnumType.SoftwareBug, sb.ToString());
            }
        }

        private void SetOutputsForSimulation(
            Agilent.Physics.PhysicsResultEventArgs outputs)
        {
            //Check if the outputs object is CompleteEventArgs
            CompleteEventArgs compEventOutputs = outputs as CompleteEventArgs;
            // Execute calls this for real and simulated receivers alike. It reports the values
            // fixed by the last PreviewAcquisition or SyncWithInputs: the achieved RBW, bucket
            // count and sweep time, plus the over-range flag from the last detector read.
            if (compEventOutputs != null)
            {
                // fill CompleteArgs
                compEventOutputs.SetActualResolutionBW(
                    m_ActualResolutionBW);
                compEventOutputs.SetNumberOfBuckets(
                    m_ActualAcquisitionPoints);
                compEventOutputs.SetEquivalentSweepTime(
                    m_ActualAcquisitionTime);
                compEventOutputs.SetADCOverRange(
                    m_AdcOverload);
            }
            //Check if the outputs object is NewCandidateCompleteArgs
            NewDataEventArgs newDataEventOutputs = outputs as NewDataEventArgs;
            // This block runs only when the result object is a NewDataEventArgs. Real receivers
            // get the measured traces, and simulated ones get zero-filled traces of the same
            // lengths.
            if (newDataEventOutputs != null)
            {
                if (m_Receiver.IsSimulation == false)
                {
                    //output data
                    SetOutputBuffers(newDataEventOutputs);
                }
                else
                {
                    // fill outputs needed in simulation mode
                    SetOutputBuffersforSimulation(newDataEventOutputs);
                }

                //fill output that is always generated
                newDataEventOutputs.SetNumberOfBuckets(
                    m_ActualAcquisitionPoints);
            }

        }

        private void SetOutputBuffers(Agilent.Physics.PhysicsResultEventArgs outputs)
        {
            // An abort skips all copying, so the result gets no new traces from this call.
            if (m_currentAbortHandler.abortRequested())
                return;
            //Check the marshalling Requested
            switch (m_Inputs.DataFormat)
            {
                //Nothing to do for ClientSide Buffers...
                //Client is responsible for managing ClientSide buffers

                //Do not do anything if Binary format requested.
                //Binary data requires special knowledge of the structure. 
                //Make use of the Marshalling Requested ClientSide Buffers.
                //Retrive information from SetupDataBuffers().
                default:
                    break;
                case DataFormat.Double_PrecisionFloatingPoint:
                case DataFormat.Single_PrecisionFloatingPoint:
                    {
                        //Note: Converting from float to double
                        // To avoid this conversion, change the DAF to support floats.

                        if (m_Inputs.DataFormat == DataFormat.Double_PrecisionFloatingPoint)
                        {
                            // Detector 1
                            if (m_Inputs.NumDetectors >= 1)
                            {
                                // Copies the first m_Detector1BucketsProcessed values, which
                                // DoPseMeasurement has already shifted so they are the centre
                                // buckets. Each value is widened from float to double.
                                m_Detector1OutputData = new double[m_Detector1BucketsProcessed];	//[M-SweptSHLiHardware] modify for bucket rework
                                for (int i = 0; i <= (m_Detector1BucketsProcessed - 1); i++)  //[M-SweptSHLiHardware] modify for bucket rework
                                {
                                    m_Detector1OutputData[i] = (double)m_spectrum[i];
                                }
                                if (outputs is CompleteEventArgs)
                                {
                                    (outputs as CompleteEventArgs).SetData1(m_Detector1OutputData);
                                    (outputs as CompleteEventArgs).SetData1Float(null);
                                }
                                else if (outputs is NewDataEventArgs)
                                {
                                    (outputs as NewDataEventArgs).SetData1(m_Detector1OutputData);
                                    (outputs as NewDataEventArgs).SetData1Float(null);
                                }
                            }

                            // Detector 2
                            if (m_Inputs.NumDetectors >= 2)
                            {
                                m_Detector2OutputData = new double[m_Detector2BucketsProcessed];	//[M-SweptSHLiHardware] modify for bucket rework
                                for (int i = 0; i <= (m_Detector2BucketsProcessed - 1); i++)  //[M-SweptSHLiHardware] modify for bucket rework
                                {
                                    m_Detector2OutputData[i] = (double)m_spectrumDet2[i];
                                }
                                if (outputs is CompleteEventArgs)
                                {
                                    (outputs as CompleteEventArgs).SetData2(m_Detector2OutputData);
                                    (outputs as CompleteEventArgs).SetData2Float(null);
                                }
                                else if (outputs is NewDataEventArgs)
                                {
                                    (outputs as NewDataEventArgs).SetData2(m_Detector2OutputData);
                                    (outputs as NewDataEventArgs).SetData2Float(null);
                                }
                            }

                            // Detector 3
                            if (m_Inputs.NumDetectors >= 3)
                            {
                                m_Detector3OutputData = new double[m_Detector3BucketsProcessed];	//[M-SweptSHLiHardware] modify for bucket rework
                                for (int i = 0; i <= (m_Detector3BucketsProcessed - 1); i++)  //[M-SweptSHLiHardware] modify for bucket rework
                                {
                                    m_Detector3OutputData[i] = (double)m_spectrumDet3[i];
                                }
                                if (outputs is CompleteEventArgs)
                                {
                                    (outputs as CompleteEventArgs).SetData3(m_Detector3OutputData);
                                    (outputs as CompleteEventArgs).SetData3Float(null);
                                }
                                else if (outputs is NewDataEventArgs)
                                {
                                    (outputs as NewDataEventArgs).SetData3(m_Detector3OutputData);
                                    (outputs as NewDataEventArgs).SetData3Float(null);
                                }
                            }
                        }
                        else
                        {
                            // Detector 1
                            if (m_Inputs.NumDetectors >= 1)
                            {
                                // The float array is reused between runs and reallocated only when
                                // it is missing or its length differs from the bucket count.
                                if (m_Detector1OutputDataFloat == null ||
                                    m_Detector1OutputDataFloat.Length != m_Detector1BucketsProcessed)	//[M-SweptSHLiHardware] modify for bucket rework
                                {
                                    m_Detector1OutputDataFloat = new float[m_Detector1BucketsProcessed];	//[M-SweptSHLiHardware] modify for bucket rework
                                }
                                for (int i = 0; i <= (m_Detector1BucketsProcessed - 1); i++)  //[M-SweptSHLiHardware] modify for bucket rework
                                {
                                    m_Detector1OutputDataFloat[i] = (float)m_spectrum[i];
                                }

                                if (outputs is CompleteEventArgs)
                                {
                                    (outputs as CompleteEventArgs).SetData1(null);
                                    (outputs as CompleteEventArgs).SetData1Float(m_Detector1OutputDataFloat);
                                }
                                else if (outputs is NewDataEventArgs)
                                {
                                    (outputs as NewDataEventArgs).SetData1(null);
                                    (outputs as NewDataEventArgs).SetData1Float(m_Detector1OutputDataFloat);
                                }
                            }

                            // Detector 2
                            if (m_Inputs.NumDetectors >= 2)
                            {
                                if (m_Detector2OutputDataFloat == null ||
                                    m_Detector2OutputDataFloat.Length != m_Detector2BucketsProcessed)	//[M-SweptSHLiHardware] modify for bucket rework
                                {
                                    m_Detector2OutputDataFloat = new float[m_Detector2BucketsProcessed];	//[M-SweptSHLiHardware] modify for bucket rework
                                }
                                for (int i = 0; i <= (m_Detector2BucketsProcessed - 1); i++)  //[M-SweptSHLiHardware] modify for bucket rework
                                {
                                    m_Detector2OutputDataFloat[i] = (float)m_spectrumDet2[i];
                                }

                                if (outputs is CompleteEventArgs)
                                {
                                    (outputs as CompleteEventArgs).SetData2(null);
                                    (outputs as CompleteEventArgs).SetData2Float(m_Detector2OutputDataFloat);
                                }
                                else if (outputs is NewDataEventArgs)
                                {
                                    (outputs as NewDataEventArgs).SetData2(null);
                                    (outputs as NewDataEventArgs).SetData2Float(m_Detector2OutputDataFloat);
                                }
                            }

                            // Detector 3
                            if (m_Inputs.NumDetectors >= 3)
                            {
                                if (m_Detector3OutputDataFloat == null ||
                                    m_Detector3OutputDataFloat.Length != m_Detector3BucketsProcessed)	//[M-SweptSHLiHardware] modify for bucket rework
                                {
                                    m_Detector3OutputDataFloat = new float[m_Detector3BucketsProcessed];	//[M-SweptSHLiHardware] modify for bucket rework
                                }
                                for (int i = 0; i <= (m_Detector3BucketsProcessed - 1); i++)  //[M-SweptSHLiHardware] modify for bucket rework
                                {
                                    m_Detector3OutputDataFloat[i] = (float)m_spectrumDet3[i];
                                }

                                if (outputs is CompleteEventArgs)
                                {
                                    (outputs as CompleteEventArgs).SetData3(null);
                                    (outputs as CompleteEventArgs).SetData3Float(m_Detector3OutputDataFloat);
                                }
                                else if (outputs is NewDataEventArgs)
                                {
                                    (outputs as NewDataEventArgs).SetData3(null);
                                    (outputs as NewDataEventArgs).SetData3Float(m_Detector3OutputDataFloat);
                                }
                            }
                        }
                    }
                    break;
                // Client buffers receive the float traces directly. Detector 1 is always filled,
                // while detectors 2 and 3 are filled only when that many detectors were requested.
                case DataFormat.ClientSideBuffers:
                    //Provide the ClientSide Buffers with the information
                    FillInClientBuffers(m_spectrum, 1);	//[M-SweptSHLiHardware] modify for bucket rework
                    if (m_Inputs.NumDetectors >= 2) FillInClientBuffers(m_spectrumDet2, 2);	//[M-SweptSHLiHardware] modify for bucket rework
                    if (m_Inputs.NumDetectors >= 3) FillInClientBuffers(m_spectrumDet3, 3);	//[M-SweptSHLiHardware] modify for bucket rework
                    break;
            }
        }

        /// <summary>
        /// Follows the same format switch as SetOutputBuffers but fills the arrays with zeros, so a
        /// simulated run returns traces of the expected lengths and types. Client-side buffers
        /// still get whatever the m_spectrum arrays hold.
        /// </summary>
        private void SetOutputBuffersforSimulation(Agilent.Physics.PhysicsResultEventArgs outputs)
        {
            //Check the marshalling Requested
            switch (m_Inputs.DataFormat)
            {
                //Nothing to do for ClientSide Buffers...
                //Client is responsible for managing ClientSide buffers

                //Do not do anything if Binary format requested.
                //Binary data requires special knowledge of the structure. 
                //Make use of the Marshalling Requested ClientSide Buffers.
                //Retrive information from SetupDataBuffers().
                default:
                    break;
                case DataFormat.Double_PrecisionFloatingPoint:
                case DataFormat.Single_PrecisionFloatingPoint:
                    {
                        //Note: Converting from float to double
                        // To avoid this conversion, change the DAF to support floats.

                        if (m_Inputs.DataFormat == DataFormat.Double_PrecisionFloatingPoint)
                        {
                            // Detector 1
                            if (m_Inputs.NumDetectors >= 1)
                            {
                                m_Detector1OutputData = new double[m_Detector1BucketsProcessed];	//[M-SweptSHLiHardware] modify for bucket rework
                                for (int i = 0; i <= (m_Detector1BucketsProcessed - 1); i++)  //[M-SweptSHLiHardware] modify for bucket rework
                                {
                                    m_Detector1OutputData[i] = 0;
                                }
                                if (outputs is CompleteEventArgs)
                                {
                                    (outputs as CompleteEventArgs).SetData1(m_Detector1OutputData);
                                    (outputs as CompleteEventArgs).SetData1Float(null);
                                }
                                else if (outputs is NewDataEventArgs)
                                {
                                    (outputs as NewDataEventArgs).SetData1(m_Detector1OutputData);
                                    (outputs as NewDataEventArgs).SetData1Float(null);
                                }
                            }

                            // Detector 2
                            if (m_Inputs.NumDetectors >= 2)
                            {
                                m_Detector2OutputData = new double[m_Detector2BucketsProcessed];	//[M-SweptSHLiHardware] modify for bucket rework
                                for (int i = 0; i <= (m_Detector2BucketsProcessed - 1); i++)  //[M-SweptSHLiHardware] modify for bucket rework
                                {
                                    m_Detector2OutputData[i] = 0;
                                }
                                if (outputs is CompleteEventArgs)
                                {
                                    (outputs as CompleteEventArgs).SetData2(m_Detector2OutputData);
                                    (outputs as CompleteEventArgs).SetData2Float(null);
                                }
                                else if (outputs is NewDataEventArgs)
                                {
                                    (outputs as NewDataEventArgs).SetData2(m_Detector2OutputData);
                                    (outputs as NewDataEventArgs).SetData2Float(null);
                                }
                            }

                            // Detector 3
                            if (m_Inputs.NumDetectors >= 3)
                            {
                                m_Detector3OutputData = new double[m_Detector3BucketsProcessed];	//[M-SweptSHLiHardware] modify for bucket rework
                                for (int i = 0; i <= (m_Detector3BucketsProcessed - 1); i++)  //[M-SweptSHLiHardware] modify for bucket rework
                                {
                                    m_Detector3OutputData[i] = 0;
                                }
                                if (outputs is CompleteEventArgs)
                                {
                                    (outputs as CompleteEventArgs).SetData3(m_Detector3OutputData);
                                    (outputs as CompleteEventArgs).SetData3Float(null);
                                }
                                else if (outputs is NewDataEventArgs)
                                {
                                    (outputs as NewDataEventArgs).SetData3(m_Detector3OutputData);
                                    (outputs as NewDataEventArgs).SetData3Float(null);
                                }
                            }
                        }
                        else
                        {
                            // Detector 1
                            if (m_Inputs.NumDetectors >= 1)
                            {
                                if (m_Detector1OutputDataFloat == null ||
                                    m_Detector1OutputDataFloat.Length != m_Detector1BucketsProcessed)	//[M-SweptSHLiHardware] modify for bucket rework
                                {
                                    m_Detector1OutputDataFloat = new float[m_Detector1BucketsProcessed];	//[M-SweptSHLiHardware] modify for bucket rework
                                }
                                for (int i = 0; i <= (m_Detector1BucketsProcessed - 1); i++)  //[M-SweptSHLiHardware] modify for bucket rework
                                {
                                    m_Detector1OutputDataFloat[i] = 0;
                                }

                                if (outputs is CompleteEventArgs)
                                {
                                    (outputs as CompleteEventArgs).SetData1(null);
                                    (outputs as CompleteEventArgs).SetData1Float(m_Detector1OutputDataFloat);
                                }
                                else if (outputs is NewDataEventArgs)
                                {
                                    (outputs as NewDataEventArgs).SetData1(null);
                                    (outputs as NewDataEventArgs).SetData1Float(m_Detector1OutputDataFloat);
                                }
                            }

                            // Detector 2
                            if (m_Inputs.NumDetectors >= 2)
                            {
                                if (m_Detector2OutputDataFloat == null ||
                                    m_Detector2OutputDataFloat.Length != m_Detector2BucketsProcessed)	//[M-SweptSHLiHardware] modify for bucket rework
                                {
                                    m_Detector2OutputDataFloat = new float[m_Detector2BucketsProcessed];	//[M-SweptSHLiHardware] modify for bucket rework
                                }
                                for (int i = 0; i <= (m_Detector2BucketsProcessed - 1); i++)  //[M-SweptSHLiHardware] modify for bucket rework
                                {
                                    m_Detector2OutputDataFloat[i] = 0;
                                }

                                if (outputs is CompleteEventArgs)
                                {
                                    (outputs as CompleteEventArgs).SetData2(null);
                                    (outputs as CompleteEventArgs).SetData2Float(m_Detector2OutputDataFloat);
                                }
                                else if (outputs is NewDataEventArgs)
                                {
                                    (outputs as NewDataEventArgs).SetData2(null);
                                    (outputs as NewDataEventArgs).SetData2Float(m_Detector2OutputDataFloat);
                                }
                            }

                            // Detector 3
                            if (m_Inputs.NumDetectors >= 3)
                            {
                                if (m_Detector3OutputDataFloat == null ||
                                    m_Detector3OutputDataFloat.Length != m_Detector3BucketsProcessed)	//[M-SweptSHLiHardware] modify for bucket rework
                                {
                                    m_Detector3OutputDataFloat = new float[m_Detector3BucketsProcessed];	//[M-SweptSHLiHardware] modify for bucket rework
                                }
                                for (int i = 0; i <= (m_Detector3BucketsProcessed - 1); i++)  //[M-SweptSHLiHardware] modify for bucket rework
                                {
                                    m_Detector3OutputDataFloat[i] = 0;
                                }

                                if (outputs is CompleteEventArgs)
                                {
                                    (outputs as CompleteEventArgs).SetData3(null);
                                    (outputs as CompleteEventArgs).SetData3Float(m_Detector3OutputDataFloat);
                                }
                                else if (outputs is NewDataEventArgs)
                                {
                                    (outputs as NewDataEventArgs).SetData3(null);
                                    (outputs as NewDataEventArgs).SetData3Float(m_Detector3OutputDataFloat);
                                }
                            }
                        }
                    }
                    break;
                case DataFormat.ClientSideBuffers:
                    //Provide the ClientSide Buffers with the information
                    FillInClientBuffers(m_spectrum, 1);	//[M-SweptSHLiHardware] modify for bucket rework
                    if (m_Inputs.NumDetectors >= 2) FillInClientBuffers(m_spectrumDet2, 2);	//[M-SweptSHLiHardware] modify for bucket rework
                    if (m_Inputs.NumDetectors >= 3) FillInClientBuffers(m_spectrumDet3, 3);	//[M-SweptSHLiHardware] modify for bucket rework
                    break;
            }
        }

        /// <summary>
        /// Copies DataAmount values from the start of sourceBuffer into every client buffer tagged
        /// with this 1-based detector number.
        /// </summary>
        private void FillInClientBuffers(float[] sourceBuffer, int detector)
        {
            try
            {
                // A null or empty trace, for example before any sweep has filled it, leaves the
                // client buffers untouched.
                if ((sourceBuffer == null) || (sourceBuffer.Length == 0))
                {
                    return;
                }
                // An abort request leaves every client buffer as it was.
                if (m_currentAbortHandler.abortRequested())
                    return;
                for (int Item = 0; Item < m_Inputs.DataMarshallingObject.ClientBuffers.Count; Item++)
                {
                    ClientSideBuffer CurrentClientSideBuffer = m_Inputs.DataMarshallingObject.GetBuffer(Item);
                    if ((CurrentClientSideBuffer != null) &&
                         (CurrentClientSideBuffer.Detector == detector))
                    {
                        // Each client buffer is overwritten from index 0 on every call rather than
                        // appended to.
                        int ClientBufferPtr = 0; //begin filling the user buffer from begining
                        //local memcpy code stuff
                        UpdateClientSideBuffer(
                            sourceBuffer,
                            0,
                            CurrentClientSideBuffer.ClientBuffer,
                            ClientBufferPtr,
                            m_Inputs.DataAmount);
                    }
                }
            }
            catch (Exception caughtException)
            {
                // Copy failures are recorded as hardware faults and not rethrown. The rest of the
                // buffers for this detector are skipped, but the run still finishes.
                ErrorUtil.InsertAndTraceException(
                    this, Agilent.Physics.ReportEnumType.HardwareFault, null,
                    caughtException);
            }
        }

        /// <summary>
        /// Passes the waiting-for-trigger state from the event to the status reporter, when one is
        /// attached.
        /// </summary>
        private void OnWaitingForTrigger(object sender, object args)
        {

            if (m_StatusReporter != null)
            {
                WaitForTriggerEventArgs eventArgs = args as WaitForTriggerEventArgs;
                m_StatusReporter.SetWaitingForTrigger(eventArgs.WaitForTriggerState);
            }

        }

        // Performs the visualization configuration needed before executing/running.  This should be executed at the Execute() function
        private bool ConfigureHardware()
        {
            // check for resource availability
            if (!CheckResourceAvailability())
            {
                // A failed resource check returns before any handler is added or any hardware
                // setting is touched.
                return false;
            }

            // Cleanup in Execute's finally block removes this handler again, so it does not
            // outlive the run on any path.
            AddEventHandlers();

            // make changes for parameters known at this time...
            AdjustInputParameters();

            // synchronize with inputs if it has been changed
            if (SyncWithHWRequired)
            {
                // The preview, signal path, receiver sweep and trigger delegates are redone only
                // when SyncWithHWRequired is set. Otherwise the m_Actual* values from the last
                // sync are reused.
                if (!SyncWithInputs())
                {
                    // Keeps the flag set so the next call tries the sync again.
                    SyncWithHWRequired = true;
                    return false;
                }
            }

            // Setup the Data buffers : Allocate memory for Measurement Data
            SetupDataBuffers();

            // set up the results
            SetupResultBuffers();

            // start sweep with assigned info...
            if (m_Inputs.Span != 0)
            {
                // Stepped sweep mode
                DoSteppedSweep();
            }
            else
            {
                // Zero Span mode
                DoZeroSpan();
            }

            // Returns true even when the sweep ended early on abort, because the return codes of
            // DoSteppedSweep and DoZeroSpan are not passed on.
            return true;
        }

        // Make changes for parameters known at this time...
        private void AdjustInputParameters()
        {

        }

        // Check resource availability
        protected bool CheckResourceAvailability()
        {
            return true;
        }

        // Translate all of the visplay parameters into hardware visplay parameters.
        // Gets called when the m_SyncHWRequired member variable is set.
        // Returns false if error has occured.
        private bool SyncWithInputs()
        {
            // Records the sync stage in the status flags.
            m_AlgorithmStatus |= SteppedBucketsStatus.SyncWithInputs;
            bool ok = true;

            //Validate inputs
            bool previewOnly = false;
            double previewBw;
            double previewAcqTime;
            int previewBins;
            // Validation reuses the preview computation. The accepted values become the settings
            // the sweep methods apply to the engine.
            if (PreviewAcquisition(m_Inputs, previewOnly,
                out previewBw, out previewAcqTime, out previewBins))
            {
                //Save off validated info.
                m_ActualResolutionBW = previewBw;
                // This overwrites the non-legacy time that PreviewAcquisition stored, so the
                // legacy estimate is the one reported when it applies.
                m_ActualAcquisitionTime = previewAcqTime;
                m_ActualAcquisitionPoints = previewBins;
            }
            else
            {
                ok = false;
                // On rejection nothing is sent to the receiver, so the previous hardware setup
                // stays in place.
                return ok;
            }

            //Make sure we have any signal path configuration(s)
            //completed before setup acquisition configuration
            SetupSignalPathConfiguration();

            //Sweep Setup.
            m_Receiver.SetupSweep(m_Inputs, m_currentAbortHandler);

            //Setup the acquisition
            SetupSignalAcquisitionConfiguration();

            // Reaching here means the reference has been set (or its failure logged), the receiver
            // has been given the sweep, and the trigger delegates are wired, in that order.
            return ok;
        }

        //Make sure we have any signal path configuration(s)
        //completed before setting up acquisition configuration
        private void SetupSignalPathConfiguration()
        {
            // The frequency reference is set only for the default (real) data source, and only
            // when a reference object exists.
            if (m_Reference != null && m_Inputs.DataSourceLocationType == DataSource.LocationType.Default)
            {
                try
                {
                    m_Reference.Setup(
                        m_Inputs.FrequencyReferenceSource,
                        m_Inputs.ExternalReferenceFrequency);
                }
                catch (Exception e)
                {
                    // Only the first reference failure is reported. While m_oneRefError stays set,
                    // later failures pass without a report.
                    if (!m_oneRefError)
                    {
                        string s = e.ToString() + " : " +
                            (e.InnerException != null ? e.InnerException.ToString() : string.Empty);
                        ErrorUtil.InsertAndTraceError(this,
                            ReportEnumType.HardwareFault, null, s);
                        m_oneRefError = true;
                    }
                }
            }
        }


        /// <summary>
        /// Connects or disconnects the receiver's trigger callbacks, depending on whether the
        /// trigger source is anything other than immediate.
        /// </summary>
        private void SetupSignalAcquisitionConfiguration()
        {
            //Setup Trigger Event Delegates based on Trigger Source
            SetupTriggerEventDelegates(
                SubscribeToTriggerEvents);
        }

        //Setup the trigger-related event delegates
        protected void SetupTriggerEventDelegates(bool connectDelegates)
        {
            // With a non-immediate source the receiver calls back into FireTrigger and
            // FireWaitForTrigger. With an immediate source both callbacks are set to null, so
            // wiring from an earlier run does not remain.
            if (connectDelegates)
            {
                m_Receiver.FireTriggerMethod =
                    m_FireTriggerDelegate;
                m_Receiver.FireWaitForTriggerMethod =
                    m_FireWaitForTriggerDelegate;
            }
            else
            {
                m_Receiver.FireTriggerMethod =
                    null;
                m_Receiver.FireWaitForTriggerMethod =
                    null;
            }
        }

        //Setup the trigger-related event delegates
        bool SubscribeToTriggerEvents
        {
            get
            {
                bool subscribe = false;
                if (m_Inputs != null)
                {
                    // False when there are no inputs yet and for immediate triggering. Any other
                    // source subscribes.
                    subscribe = (SparTriggerSource.SPAR_Immediate !=
                        m_Inputs.TriggerSource);
                }
                return subscribe;
            }
        }

        private void SetupResultBuffers()
        {
        }

        // DoZeroSpan
        private SacqReturnCODE DoZeroSpan()
        {
            bool rr_over_range;

            //create a default return code
            SacqReturnCODE returnCode = SacqReturnCODE.NO_ERROR;
            // The expected point count from the last sync, used later to trim a longer engine
            // result back to the requested points.
            int NumDataPerIfDitherMode = m_ActualAcquisitionPoints;
            // Only detector 1's count is set here, because zero span reads a single trace. The
            // detector 2 and 3 counts keep their earlier values.
            m_Detector1BucketsProcessed = m_Inputs.DataAmount;

            #region setup the data collection engine - returning out on error

            try
            {
                //Setup the instrument
                //Allow this to be overrided
                if (m_PSE.DataAdapter == null)
                {
                    // The stepped engine takes the receiver's data adapter only if it has none, so
                    // an adapter assigned elsewhere is kept.
                    m_PSE.DataAdapter = m_Receiver.DataAdapter;
                }
                // The zero-span engine always shares the stepped engine's adapter. Preset then
                // reloads the engine's registers and overwrites any earlier setting, so every
                // measurement setting follows the Preset call.
                m_PSEZero.DataAdapter = m_PSE.DataAdapter;

                // Increment the acquisition ID
                m_AcquisitionID = 0;

                // Calls Preset, the PSE reads the current registers and will overwrite any settings you
                // have previously made to the PSE object, making a call to preset IS NOT a resource heavy operation
                // and should be used with caution
                m_PSEZero.Preset();

                // Center Frequency
                m_PSEZero.CenterFrequency = (m_Inputs.CenterFrequency);

                // Actual RBW
                m_PSEZero.FilterBandwidth = (m_ActualResolutionBW);

                // VBW 1
                m_PSEZero.VideoBandwidth = (m_Inputs.VideoBW1);

                //[M-SweptSHLiHardware] add for apply correctly setting 
                m_PSEZero.NumberOfPoints = m_ActualAcquisitionPoints;
                // The point count and acquisition length come from the validated values, not from
                // the raw inputs.
                m_PSEZero.AcquisitionLength = m_ActualAcquisitionTime;

                // Trigger
                m_PSEZero.Trigger.Delay = m_Inputs.TriggerDelay;
                // Zero span takes delay, holdoff and level straight from the inputs. Trigger
                // source, slope and gate are not set here, so they keep the values Preset loaded.
                m_PSEZero.Trigger.Holdoff = m_Inputs.TriggerHoldoff;
                m_PSEZero.Trigger.Level = m_Inputs.TriggerLevel;

                //Validate - Added to the Visa PSE engine
                m_PSEZero.Validate(false);

                // Perform the setup and Start the Zero Span measurement
                m_PSEZero.Start();
            }
            catch (Exception e)
            {
                // Something went horribly wrong ;( Throw it up the chain to be dealt with....
                throw e;
            }
            #endregion

            #region wait for data and analyze --------------------------------

            try
            {
                //Do the wait...
                int timeoutMax = 500; //ms -> 0.5s
                int timeoutMaxDefaultTimeoutCount = 4;
                // Each wait blocks for up to 500 ms. 40000 x 4 = 160000 waits allow about 80000 s
                // (roughly 22 hours) before the run times out.
                int timeoutCountMax = 40000 * timeoutMaxDefaultTimeoutCount;
                int timeoutCount = 0;
                bool dataAvailable = false;
                do
                {
                    //HWPhysics_1.9.6-.9.7 Modification for proper abort handling  
                    //pseCalculate() will block until .5 second expires or until measurement data is available.
                    WaitForDataResult waitResult = m_PSEZero.WaitForData(timeoutMax); // calculate to the time specified.
                    timeoutCount++;

                    // Abort is checked after every wait, even one that returned data, so an abort
                    // request takes priority over a measurement that has just finished.
                    dataAvailable = (waitResult == WaitForDataResult.Ok);
                    //        - the PSE measurement object has a method that allows you to query if a particular measurement is completed
                    //        - currently the PSE APIs will block until either a measurement is finished or aborted
                    //        - the call will timeout after 500 milliseconds if the measurement is not completed or aborted

                    if (m_currentAbortHandler != null &&
                        m_currentAbortHandler.abortRequested())
                    {
                        // Aborting stops the engine and returns EARLY_RETURN without reading data.
                        // This is not treated as an error.
                        m_PSEZero.Abort();
                        // This is an abort of the measurement thread...not an error
                        returnCode = SacqReturnCODE.EARLY_RETURN;

                        // DONE!
                        return returnCode;
                    }
                } while ((!dataAvailable) && (timeoutCount < timeoutCountMax));

                // Using up the whole wait budget aborts the engine and throws. Execute reports
                // that exception as a hardware fault.
                if (!dataAvailable)
                {
                    // timed out
                    m_PSEZero.Abort();
                    throw new Exception("Data available timeout in DoPseMeasurement");
                }

                float[] spectrumFloat = null;

                // retrieve the data
                double startFrequency = m_PSEZero.CenterFrequency; // answer in Hz
                double stopFrequency = m_PSEZero.CenterFrequency; // Hz
                // The engine's own point count sizes the trace, and the trimming below handles a
                // count larger than the one requested.
                m_PseBuckets = m_PSEZero.NumberOfPoints; // Number of points

                m_spectrum = new float[m_PseBuckets];
                DetectorMode _detectorMode = m_Inputs.DetectorMode1;
                Keysight.M9000.PowerSpectralEngine.Detectors pseDetector;
                // Only detector 1's mode is read. A mode that cannot be mapped still reads the RMS
                // detector.
                bool mappedMode = MapDetectorMode(_detectorMode, out pseDetector);
                //need units.
                m_PSEZero.GetPowerVersusTime(m_spectrum, pseDetector, PowerUnit.Dbm, out rr_over_range, out startFrequency, out stopFrequency);

                // decide whether to insert a NaN bucket overhead or not
                bool dataTypeFloat = false;
                switch (m_Inputs.DataFormat)
                {
                    case DataFormat.Double_PrecisionFloatingPoint:
                        {
                            dataTypeFloat = false;
                        }
                        break;
                    case DataFormat.Single_PrecisionFloatingPoint:
                        {
                            dataTypeFloat = true;
                        }
                        break;
                    default:
                        {
                            dataTypeFloat = false;
                        }
                        break;
                }

                if (m_PseBuckets > NumDataPerIfDitherMode)
                {
                    // Keeps the requested points from the centre. With 1005 engine points and 1001
                    // wanted, skip = 2, so m_spectrum[0..1000] takes the old [2..1002]. Copying
                    // forward in place works because each source index is at or above its
                    // destination.
                    int bucketsToSkip = (m_PseBuckets - NumDataPerIfDitherMode) / 2;
                    for (int SpectraIndex = 0; SpectraIndex < NumDataPerIfDitherMode; ++SpectraIndex)
                    {
                        m_spectrum[SpectraIndex] = m_spectrum[SpectraIndex + bucketsToSkip];
                    }
                }

                // did someone ask for float output?
                //copy data into float type

                if (dataTypeFloat)
                {
                    spectrumFloat = new float[m_ActualAcquisitionPoints];
                    // real
                    for (int SpectraIndex = 0; SpectraIndex < m_ActualAcquisitionPoints; ++SpectraIndex)
                    {
                        spectrumFloat[SpectraIndex] = m_spectrum[SpectraIndex];
                    }
                }
            }
            catch (Exception e)
            {
                // Throw this all up the chain and deal with it at the top 
                throw e;
            }
            #endregion

            return returnCode;
        }

        // DoSteppedSweep()
        // mapped from the Sweepbase class.
        //

        private SacqReturnCODE DoSteppedSweep()
        {

            //create a default return code
            SacqReturnCODE returnCode = SacqReturnCODE.NO_ERROR;

            // Informs the SIG ACQ subsystem that the current acquisition should have an acq_id of 0
            m_AcquisitionID = 0;

            // Bandwidth of the last resolution filter
            double rr_rbw = m_ActualResolutionBW;	//[M-SweptSHLiHardware]add for compute actualResolutionBW

            // All three counts equal DataAmount for a stepped sweep, so every reported trace has
            // exactly the requested length even when the engine ran more buckets.
            m_Detector1BucketsProcessed = m_Inputs.DataAmount;//[M-SweptSHLiHardware] add for bucket rework
            m_Detector2BucketsProcessed = m_Inputs.DataAmount;
            m_Detector3BucketsProcessed = m_Inputs.DataAmount;

            // Setup Trigger Mode
            m_TrigConfig.TriggerType = m_Inputs.TriggerSource;
            m_TrigConfig.TriggerDelaySec = m_Inputs.TriggerDelay;
            m_TrigConfig.AutoTrigger = m_Inputs.AutoTriggerTime;
            m_TrigConfig.TriggerLevel = m_Inputs.TriggerLevel;
            // The slope flag is inverted only for a falling slope. Every other value becomes a
            // positive slope later in DoPseMeasurement.
            m_TrigConfig.TriggerSlopeInvert = (Agilent.Physics.TriggerSlope.Falling == m_Inputs.TriggerSlope);
            m_TrigConfig.GlitchMaskHigh = m_Inputs.TriggerGlitchMaskHigh;
            m_TrigConfig.GlitchMaskLow = m_Inputs.TriggerGlitchMaskLow;
            m_TrigConfig.FramePeriod = m_Inputs.FrameTrigPeriod;
            m_TrigConfig.FrameGlitchMaskLow = m_Inputs.FrameTrigSyncGlitchMaskLow;
            m_TrigConfig.FrameGlitchMaskHigh = m_Inputs.FrameTrigSyncGlitchMaskHigh;
            m_TrigConfig.FrameSyncMode = m_Inputs.FrameTrigSync;
            m_TrigConfig.ForceFrameTrigSync = m_Inputs.ForceFrameTrigSync;
            m_TrigConfig.TriggerHoldoff = m_Inputs.TriggerHoldoff;// 1rrs

            m_TrigConfig.Trigger1OutputPolarity = m_Inputs.Trigger1OutputPolarity;
            m_TrigConfig.Trigger1Output = m_Inputs.Trigger1Output;

            // Signal Waiting for Trigger state
            m_TrigConfig.SignalWaitForTriggerState(true);
            // Before the measurement the state is waiting-for-trigger and not triggered.
            // Afterwards both states flip, or both are cleared on abort.
            m_TrigConfig.SignalTriggeredState(false);

            // IF dither is chosen for an RBW at or below 100 kHz. The engine's own IFDither
            // setting is taken from LODither in DoPseMeasurement.
            m_PseIfDither = UseIfDither(rr_rbw);

            returnCode = DoPseMeasurement(m_AcquisitionID);
            bool abortRequested = m_currentAbortHandler != null && m_currentAbortHandler.abortRequested();

            // An abort noticed after the measurement returned normally is still reported as
            // EARLY_RETURN, and the triggered state is cleared.
            if ((SacqReturnCODE.EARLY_RETURN == returnCode) || abortRequested)
            {
                returnCode = SacqReturnCODE.EARLY_RETURN;
                m_TrigConfig.SignalWaitForTriggerState(false);
                m_TrigConfig.SignalTriggeredState(false);
            }
            else
            {
                m_TrigConfig.SignalWaitForTriggerState(false);
                m_TrigConfig.SignalTriggeredState(true);
            }

            return returnCode;
        }


        // Check to see whether this measurement type
        // does the IF dither or not... Perform the IF dither selection
        // here...
        public bool UseIfDither(double rbw)
        {
            bool useIfDither = false;
            {
                // The limit is inclusive: exactly 100 kHz uses dither, while 100.001 kHz does not.
                if (rbw <= 100000)
                {
                    useIfDither = true;
                }

            }

            return useIfDither;
        }


        // Setup the PSE configuration
        private SacqReturnCODE DoPseMeasurement(int acquisitionID)
        {
            //create a default return code
            SacqReturnCODE returnCode = SacqReturnCODE.NO_ERROR;

            double centerFrequency = m_Inputs.CenterFrequency;
            double span = m_Inputs.Span;

            //Actual sweep rbw points and resolution
            double rr_rbw = m_ActualResolutionBW;	//[M-SweptSHLiHardware]add for compute actualResolutionBW
            int rr_actual_points = m_ActualAcquisitionPoints;	//[M-SweptSHLiHardware] add for bucket rework

            #region setup the data collection engine - returning out on error

            try
            {
                //Setup the instrument
                //Allow this to be overrided
                if (m_PSE.DataAdapter == null)
                {
                    m_PSE.DataAdapter = m_Receiver.DataAdapter;
                }

                // Calls Preset, the PSE reads the current registers and will overwrite any settings you
                // have previously made to the PSE object, making a call to preset IS NOT a resource heavy operation
                // and should be used with caution
                m_PSE.Preset();

                // The sweep time is forced to the requested value with auto mode off. This happens
                // after Preset, which would reset it, and before Validate and Apply.
                double sweepTimeAcquired = m_Inputs.SweepTime;

                m_PSE.IsEquivalentSweepTimeAuto = false;
                m_PSE.EquivalentSweepTime = sweepTimeAcquired;

                //Available resource of x4FPGA
                double availableResource = 0.0642;
                // The resource factor is 0.0989 for Channel and 0.0642 for Normal, FFT and any
                // other type. Together with the RBW it sets the narrowest span the engine is
                // given.
                switch (m_Inputs.RBWType)
                {
                    case RBWType.Normal:
                        availableResource = 0.0642;
                        break;
                    case RBWType.Channel:
                        availableResource = 0.0989;
                        break;
                    case RBWType.FFT:
                        availableResource = 0.0642;
                        break;
                }

                //vary Harms algorithm for optimizing pse FIAL points.
                //[M-SweptSHLiHardware] Modify for varyHarm algorithm
                //Fit SamplingRate for FPGA resource
                double applyFreSpan = span;
                // Starts at the requested bucket count. The two branches below never lower it and
                // add buckets only in even numbers, widening the span so the frequency step per
                // bucket stays the same.
                m_PseBuckets = rr_actual_points;

                // A span narrower than RBW / resource factor is widened to cover at least 1.2 x
                // that width, and at least 800 Hz. Example: a 10 kHz Normal RBW, a 100 kHz span
                // and 1001 points give 1e4 / 0.0642 ≈ 155.8 kHz > 100 kHz, so minBucket ≈ 186.9
                // kHz.
                if (applyFreSpan < rr_rbw / availableResource)
                {
                    double minBucket = 1.2 * rr_rbw / availableResource;
                    if (minBucket < 800)
                    {
                        minBucket = 800;
                    }
                    // The extra buckets are rounded down to an even number so the same count can
                    // be trimmed from each side. ceil(1000 x 186916 / 1e5 + 1) = 1871, minus 1000
                    // gives 871, made even as 870, for 1871 buckets in all.
                    int step_bucket = ((int)Math.Ceiling((double)(m_ActualAcquisitionPoints - 1) * minBucket / applyFreSpan + 1.0) - m_ActualAcquisitionPoints + 1) / 2 * 2;
                    m_PseBuckets = m_ActualAcquisitionPoints + step_bucket;

                    // The span grows in proportion to the buckets, so the spacing does not change:
                    // 1e5 x 1870 / 1000 = 187 kHz, still 100 Hz per step.
                    applyFreSpan = applyFreSpan * (double)(m_PseBuckets - 1) / (double)(m_ActualAcquisitionPoints - 1);
                }
                else if (applyFreSpan * 1.25 < 1000)
                {
                    // Spans under 800 Hz (span x 1.25 < 1000) are widened to 800 Hz the same way.
                    // For example, 400 Hz with 101 points gets 100 extra buckets, 201 in all, and
                    // an 800 Hz span.
                    double temp_ratio = 800;
                    int step_bucket = ((int)Math.Ceiling((double)(m_ActualAcquisitionPoints - 1) * temp_ratio / applyFreSpan + 1.0) - m_ActualAcquisitionPoints + 1) / 2 * 2;
                    m_PseBuckets = m_ActualAcquisitionPoints + step_bucket;

                    applyFreSpan = applyFreSpan * (double)(m_PseBuckets - 1) / (double)(m_ActualAcquisitionPoints - 1);
                }



                // The engine sweeps the widened span about the same centre, so the requested span
                // sits in the middle of the returned buckets.
                m_PSE.StartFrequency = centerFrequency - applyFreSpan / 2.0;
                m_PSE.StopFrequency = centerFrequency + applyFreSpan / 2.0;
                m_PSE.FrequencyConversion = m_Inputs.FreqConversion;
                m_PSE.NoiseCorrection = NoiseCorrection.Off;
                // RR iRBW
                m_PSE.ResolutionBandwidth = (m_ActualResolutionBW);
                m_PSE.ResolutionBandwidthMetric = BandwidthMetric.Nominal;

                //        Config LO
                m_PSE.IFDither = m_Inputs.LODither;

                // Number of points
                m_PSE.NumberOfPoints = (m_PseBuckets);

                // vRBW
                m_PSE.VideoBandwidth = (m_Inputs.VideoBW1);

                // Config Bucket RBW
                // PSE Shape - Integration window
                // Map from SA to PSE
                Keysight.M9000.PowerSpectralEngine.WindowShape rbwWindow = WindowShape.FourTermGaussianEquiripple;
                // A Channel RBW uses a root-raised-cosine window. Normal, FFT and any other type
                // use the four-term Gaussian equiripple window.
                switch (m_Inputs.RBWType)
                {
                    case RBWType.Normal:
                        rbwWindow = WindowShape.FourTermGaussianEquiripple;
                        break;
                    case RBWType.Channel:
                        rbwWindow = WindowShape.RootRaisedCosine;
                        break;
                    case RBWType.FFT:
                        rbwWindow = WindowShape.FourTermGaussianEquiripple;
                        break;
                }
                m_PSE.WindowShape = rbwWindow;

                // Config averaging type

                switch (m_Inputs.VBWAverageType1)
                {
                    // An average type not listed here keeps whatever Preset left in the engine.
                    case VBWAverageType.LOG:
                        m_PSE.AverageDataType = AverageDataType.Log;
                        break;
                    case VBWAverageType.RMS:
                        m_PSE.AverageDataType = AverageDataType.RootMeanScalar;
                        break;
                    case VBWAverageType.SCALAR:
                        m_PSE.AverageDataType = AverageDataType.Voltage;
                        break;
                }

                // Config Tdetectors
                //map detectors to PSE detectors
                accumPseDetectors = 0;
                // Each requested detector's mode is mapped and OR-ed into one mask. Two detectors
                // with the same mode therefore enable a single engine detector, and both later
                // read from it.
                if (m_Inputs.NumDetectors >= 1)
                {
                    Keysight.M9000.PowerSpectralEngine.Detectors pseDetector;
                    MapDetectorMode(m_Inputs.DetectorMode1, out pseDetector);
                    accumPseDetectors |= pseDetector;
                }
                if (m_Inputs.NumDetectors >= 2)
                {
                    Keysight.M9000.PowerSpectralEngine.Detectors pseDetector;
                    MapDetectorMode(m_Inputs.DetectorMode2, out pseDetector);
                    accumPseDetectors |= pseDetector;
                }
                if (m_Inputs.NumDetectors >= 3)
                {
                    Keysight.M9000.PowerSpectralEngine.Detectors pseDetector;
                    MapDetectorMode(m_Inputs.DetectorMode3, out pseDetector);
                    accumPseDetectors |= pseDetector;
                }
                m_PSE.EnabledDetectors = accumPseDetectors;

                //Trigger Settings
                // Below mapped to ReceiverLogic
                HADS.SigAcq.SacqTriggerConfig trigConfig = m_TrigConfig;
                ITrigger pseTrig = m_PSE.Trigger;
                ISteppedSpectrumGate pseGate = m_PSE.Gate;

                //Depends on the RBW....
                //Epsilon glitch means ignore any external events
                // VW frame sync needs trigger and gate sources
                // to be different.
                bool okay;
                SparTriggerSource trigSource = trigConfig.TriggerType;

                //fire trigger events may move to the PSAHardwareTrigger.fireAcquisition()
                PxiTrigger pxiTrigNumber = PxiTrigger.Trigger0;
                // Maps the trigger source. For PXI backplane sources it also returns which of the
                // eight lines to use.
                TriggerSource pseTrigSrc = MapTriggerSource(trigSource, out pxiTrigNumber);

                // setup the pre-trigger synchronization for VM frame sync
                TriggerSource gateTrigSrc;
                // The gate is configured from its own gate source, using a separate mapping,
                // before the trigger is set up.
                gateTrigSrc = MapGateSource(m_Inputs.GateSource);
                SetupGateTrig(pseGate, gateTrigSrc);

                TriggerSourceInfo trigInfo =
                        pseTrig.GetInfo(pseTrigSrc);

                // If the engine reports the mapped source as unavailable, the sweep falls back to
                // immediate triggering without reporting it.
                if ((trigInfo & TriggerSourceInfo.IsAvailable) == 0)
                {
                    pseTrigSrc = TriggerSource.Immediate;
                }
                pseTrig.Source = pseTrigSrc;
                // The PXI line matters only for the Rpg source, so it is set only then.
                if (pseTrigSrc == TriggerSource.Rpg)
                {
                    pseTrig.PxiSource = pxiTrigNumber;
                }

                pseTrig.Delay = trigConfig.TriggerDelaySec;

                // Config Trigger to compensate for VW glitch
                double trigHoldoff = trigConfig.TriggerHoldoff;
                // With no low glitch mask and a positive holdoff, trigger-count holdoff is used,
                // capped at 10 / RBW seconds (for example 10 µs at a 1 MHz RBW). Otherwise the low
                // glitch mask becomes a time holdoff.
                if (trigConfig.GlitchMaskLow <= 0.0F && trigHoldoff > 0.0F)
                {
                    // Sweep over the entire RR_RBW.... No Glitch Filter Needed... Let's make sure a holdoff isn't
                    if (trigHoldoff > (10.0F / rr_rbw))
                    {
                        trigHoldoff = (10.0F / rr_rbw);
                    }

                    pseTrig.HoldoffStyle = HoldoffStyle.Trigger;
                }
                else
                {
                    trigHoldoff = trigConfig.GlitchMaskLow;
                    pseTrig.HoldoffStyle = HoldoffStyle.Time;
                }
                // Periodic triggering always uses time-style holdoff, whatever was chosen above.
                if (TriggerSource.Periodic == pseTrigSrc)
                {
                    pseTrig.HoldoffStyle = HoldoffStyle.Time;
                }

                // Rear and video-threshold sources get a holdoff of at least 10 ns, so a zero or
                // negative value is raised to 10e-9.
                if (TriggerSource.Rear == pseTrigSrc ||
                        TriggerSource.VideoThreshold == pseTrigSrc)
                {
                    // signal sources need to use time style holdoff...
                    trigHoldoff = Math.Max(10e-9, trigHoldoff);
                }

                pseTrig.Holdoff = trigHoldoff;

                // Immediate triggering has no holdoff, so any value computed above is replaced
                // with zero.
                if (pseTrigSrc == TriggerSource.Immediate)
                {
                    // No Holdoff available for immediate trigger dah!!
                    pseTrig.Holdoff = 0f;
                }

                // Revert to available options if we must!
                if (HoldoffStyle.Time == pseTrig.HoldoffStyle &&
                        (trigInfo & TriggerSourceInfo.HasTimeHoldoff) == 0)
                {
                    // If the source cannot use the chosen holdoff style, the other style is used.
                    // The two checks run in sequence, so a source that supports neither ends up on
                    // Time.
                    pseTrig.HoldoffStyle = HoldoffStyle.Trigger;
                }
                if (HoldoffStyle.Trigger == pseTrig.HoldoffStyle &&
                        (trigInfo & TriggerSourceInfo.HasTriggerHoldoff) == 0)
                {
                    pseTrig.HoldoffStyle = HoldoffStyle.Time;
                }


                // Per trigger delegate
                if ((trigInfo & TriggerSourceInfo.HasLevel) != 0)
                {
                    // The level is applied only to sources that have one. Other sources get zero.
                    pseTrig.Level = trigConfig.TriggerLevel;
                }
                else
                {
                    pseTrig.Level = 0;
                }

                pseTrig.Slope = (trigConfig.TriggerSlopeInvert ?
                    Keysight.M9000.PowerSpectralEngine.TriggerSlope.Negative :
                    Keysight.M9000.PowerSpectralEngine.TriggerSlope.Positive);

                //Setup rieceiver overrides approved by Trig Strategy / Threat Assessor
                m_Receiver.SetupReceiverTrigOutput(trigConfig);

                // Validate
                okay = false;
                // Validate is called with false and then Apply. The engine is started only after
                // Apply, in the wait section below.
                m_PSE.Validate(okay);

                double actualSweepTime = m_PSE.ActualEquivalentSweepTime;
                bool isAuto = m_PSE.IsEquivalentSweepTimeAuto;

                m_PSE.Apply();
            }
            catch (Exception e)
            {
                // Something went horribly wrong ;( Throw it up the chain to be dealt with....
                throw e;
            }
            #endregion

            #region wait for data and analyze --------------------------------

            try
            {
                //Do the wait...
                int timeoutMax = 500; //ms -> 0.5s
                int timeoutMaxDefaultTimeoutCount = 4;
                int timeoutCountMax = 40000 * timeoutMaxDefaultTimeoutCount;
                int timeoutCount = 0;
                bool dataAvailable = false;
                // Start comes before the wait loop. The same 500 ms x 160000 wait budget and the
                // same abort check as zero span apply here.
                m_PSE.Start();
                do
                {
                    //HWPhysics_1.9.6-.9.7 Modification for proper abort handling  
                    //pseCalculate() will block until .5 second expires or until measurement data is available.
                    WaitForDataResult waitResult = m_PSE.WaitForData(timeoutMax); // calculate to the time specified.
                    timeoutCount++;

                    dataAvailable = (waitResult == WaitForDataResult.Ok);
                    //        - the PSE measurement object has a method that allows you to query if a particular measurement is completed
                    //        - currently the PSE APIs will block until either a measurement is finished or aborted
                    //        - the call will timeout after 500 milliseconds if the measurement is not completed or aborted

                    if (m_currentAbortHandler != null &&
                        m_currentAbortHandler.abortRequested())
                    {
                        m_PSE.Abort();
                        // This is an abort of the measurement thread...not an error
                        returnCode = SacqReturnCODE.EARLY_RETURN;

                        // DONE!
                        return returnCode;
                    }
                } while ((!dataAvailable) && (timeoutCount < timeoutCountMax));

                if (!dataAvailable)
                {
                    // timed out
                    m_PSE.Abort();
                    throw new Exception("Data available timeout in DoPseMeasurement");
                }

                //retrieve the data
                if (m_Inputs.NumDetectors >= 1)
                {
                    // Each requested detector gets a fresh array, sized to the possibly widened
                    // bucket count, before the read.
                    m_spectrum = new float[m_PseBuckets];
                    GetSpectrumDataforDector(m_spectrum, m_Inputs.DetectorMode1);
                }

                if (m_Inputs.NumDetectors >= 2)
                {
                    m_spectrumDet2 = new float[m_PseBuckets];
                    GetSpectrumDataforDector(m_spectrumDet2, m_Inputs.DetectorMode2);
                }

                if (m_Inputs.NumDetectors >= 3)
                {
                    m_spectrumDet3 = new float[m_PseBuckets];
                    GetSpectrumDataforDector(m_spectrumDet3, m_Inputs.DetectorMode3);
                }

                double resolutionBandwidthMin, resolutionBandwidthMax;
                m_PSE.GetResolutionBandwidthLimits(
                    out resolutionBandwidthMin,
                    out resolutionBandwidthMax);

                // Trims a widened sweep back to the requested points by dropping the same number
                // from each end. For 1871 buckets and 1001 points, 435 are skipped on each side,
                // so indices 435..1435 move to 0..1000.
                if (m_PseBuckets > rr_actual_points)
                {
                    int bucketsToSkip = (m_PseBuckets - rr_actual_points) / 2;
                    for (int SpectraIndex = 0; SpectraIndex < rr_actual_points; ++SpectraIndex)
                    {
                        m_spectrum[SpectraIndex] = m_spectrum[SpectraIndex + bucketsToSkip];

                        // Detectors 2 and 3 are shifted in the same pass with the same offset, so
                        // all traces stay aligned bucket for bucket.
                        if (m_Inputs.NumDetectors >= 2)
                        {
                            m_spectrumDet2[SpectraIndex] = m_spectrumDet2[SpectraIndex + bucketsToSkip];
                        }
                        if (m_Inputs.NumDetectors >= 3)
                        {
                            m_spectrumDet3[SpectraIndex] = m_spectrumDet3[SpectraIndex + bucketsToSkip];
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Throw this all up the chain and deal with it at the top 
                throw e;
            }
            #endregion

            return (returnCode);
        }


        /// <summary>
        /// Applies the gate settings from the inputs to the engine gate, using the source already
        /// mapped by MapGateSource.
        /// </summary>
        private void SetupGateTrig(ISteppedSpectrumGate pseGate,
            TriggerSource trigSource)
        {
            bool enabled = m_Inputs.GateEnable;
            double length = m_Inputs.GateLength;
            double holdoff = m_Inputs.GateHoldOff;
            double delay = m_Inputs.GateDelay;
            double level = m_Inputs.GateLevel;
            GateSlope slope = m_Inputs.GateSlope;

            pseGate.Enabled = enabled;
            pseGate.Length = length;
            pseGate.Source = trigSource;

            // A gate holdoff below 4 ns is raised to 4 ns, and the gate always uses time-style
            // holdoff.
            pseGate.Holdoff = (holdoff < 4.0e-9) ? 4.0e-9 : holdoff;
            pseGate.HoldoffStyle = HoldoffStyle.Time;
            pseGate.Delay = delay;
            pseGate.Level = level;
            pseGate.Slope = slope;

            if (trigSource == TriggerSource.Rpg)
            {
                pseGate.PxiSource = (PxiTrigger)((int)m_Inputs.GateSource - (int)GateSource.SPARE1);
            }
            return;
        }

        /// <summary>
        /// Reads one detector's trace into the caller's array, in dBm, for the frequency range the
        /// engine was given.
        /// </summary>
        private void GetSpectrumDataforDector(float[] spectrum, Agilent.Physics.DetectorMode detector)
        {
            bool rrOverRange;
            double psaStartFreqAfterCal;
            double psaStopFreqAfterCal;
            Keysight.M9000.PowerSpectralEngine.Detectors pseDetector;
            MapDetectorMode(detector, out pseDetector);
            // Masks the read with the detectors enabled in DoPseMeasurement, so it must follow
            // that method's detector setup.
            pseDetector &= accumPseDetectors;
            m_PSE.GetSpectrum(spectrum, pseDetector, PowerUnit.Dbm, out rrOverRange, out psaStartFreqAfterCal, out psaStopFreqAfterCal);
            // Each read overwrites the over-range flag, so after a multi-detector sweep it holds
            // the value from the last detector read.
            m_AdcOverload = rrOverRange;
        }
        #endregion

        #region Abort
        /// <summary>
        /// Used to abort a specific physics parameter.
        /// REM WARNING: inheritors must call this method at the END of their override
        /// @param parameters is the parameter to be aborted.
        /// </summary>
        public override void Abort(IPhysicsParameters parameters)
        {
            try
            {
                // The server abort is tried first. A failure there is only traced.
                m_server.AbortParameter(parameters);

            }
            catch (Exception e)
            {
                PhysicsTrace.TraceException(
                    "SteppedBucketAlgorithm.Abort()", e);
            }
            finally
            {
                // The abort event is raised in the finally block, so listeners are told even when
                // the server abort threw.
                if (parameters != null)
                {
                    FireAbort(parameters);
                }
            }
        }
        #endregion Abort

        #region Mapping Methods
        /// <summary>
        /// Maps a detector mode to one engine detector bit. Normal and Align both map to the
        /// voltage detector and Sample maps to scalar. Any mode not listed yields RMS but returns
        /// false.
        /// </summary>
        private bool MapDetectorMode(DetectorMode detectorMode,
            out Keysight.M9000.PowerSpectralEngine.Detectors pseDetector)
        {
            pseDetector = 0;
            switch (detectorMode)
            {
                case DetectorMode.Normal:
                case DetectorMode.Align:
                    pseDetector |= Keysight.M9000.PowerSpectralEngine.Detectors.Voltage;
                    break;
                case DetectorMode.Minimum:
                    pseDetector |= Keysight.M9000.PowerSpectralEngine.Detectors.Minimum;
                    break;
                case DetectorMode.Maximum:
                    pseDetector |= Keysight.M9000.PowerSpectralEngine.Detectors.Maximum;
                    break;
                case DetectorMode.Rms:
                    pseDetector |= Keysight.M9000.PowerSpectralEngine.Detectors.Rms;
                    break;
                case DetectorMode.Sample:
                    pseDetector |= Keysight.M9000.PowerSpectralEngine.Detectors.Scalar;
                    break;
                default:
                    pseDetector |= Keysight.M9000.PowerSpectralEngine.Detectors.Rms;
                    return false;
            }
            return true;
        }

        private TriggerSource MapTriggerSource(SparTriggerSource trigSource,
            out PxiTrigger pxiTrigger)
        {
            TriggerSource returnCode = TriggerSource.Immediate; // Look this up in the spec and/or check the Receiver class
            pxiTrigger = PxiTrigger.Trigger0;

            switch (trigSource)
            {
                case SparTriggerSource.SPAR_Immediate:
                    returnCode = TriggerSource.Immediate;
                    break;
                case SparTriggerSource.SPAR_RearPanel:
                    returnCode = TriggerSource.Rear;
                    break;
                case SparTriggerSource.SPAR_VideoTrigger:
                    returnCode = TriggerSource.VideoThreshold;
                    break;
                case SparTriggerSource.SPAR_Line:
                    returnCode = TriggerSource.PowerLine;
                    break;
                case SparTriggerSource.SPAR_IF:
                case SparTriggerSource.SPAR_IFHW:
                    returnCode = TriggerSource.RfBurst;
                    break;
                case SparTriggerSource.SPAR_Timer:
                case SparTriggerSource.SPAR_Periodic:
                    returnCode = TriggerSource.Periodic;
                    break;
                case SparTriggerSource.SPAR_RFGATE1:
                    returnCode = TriggerSource.Rpg;
                    pxiTrigger = PxiTrigger.Trigger0;
                    break;
                case SparTriggerSource.SPAR_RFGATE2:
                    returnCode = TriggerSource.Rpg;
                    pxiTrigger = PxiTrigger.Trigger1;
                    break;
                case SparTriggerSource.SPAR_RFGATE3:
                    returnCode = TriggerSource.Rpg;
                    pxiTrigger = PxiTrigger.Trigger2;
                    break;
                case SparTriggerSource.SPAR_RFGATE4:
                    returnCode = TriggerSource.Rpg;
                    pxiTrigger = PxiTrigger.Trigger3;
                    break;
                case SparTriggerSource.SPAR_AGATE1:
                    returnCode = TriggerSource.Rpg;
                    pxiTrigger = PxiTrigger.Trigger4;
                    break;
                case SparTriggerSource.SPAR_AGATE2:
                    returnCode = TriggerSource.Rpg;
                    pxiTrigger = PxiTrigger.Trigger5;
                    break;
                case SparTriggerSource.SPAR_AGATE3:
                    returnCode = TriggerSource.Rpg;
                    pxiTrigger = PxiTrigger.Trigger6;
                    break;
                case SparTriggerSource.SPAR_AGATE4:
                    returnCode = TriggerSource.Rpg;
                    pxiTrigger = PxiTrigger.Trigger7;
                    break;
                case SparTriggerSource.SPAR_Any:
                case SparTriggerSource.SPAR_NV:
                    break;
            }

            return returnCode;
        }

        /// <summary>
        /// Timer and frame gate sources share the periodic source, and all eight spare sources map
        /// to the PXI backplane source. Anything else becomes immediate.
        /// </summary>
        private TriggerSource MapGateSource(GateSource gateTrigSource)
        {
            TriggerSource pseMiscTrigSrc = TriggerSource.Immediate;

            switch (gateTrigSource)
            {
                case GateSource.VIDEO:
                    pseMiscTrigSrc = TriggerSource.VideoThreshold;
                    break;
                case GateSource.EXTERN:
                    pseMiscTrigSrc = TriggerSource.Rear;
                    break;
                case GateSource.TIMER:
                case GateSource.FRAME:
                    pseMiscTrigSrc = TriggerSource.Periodic;
                    break;
                case GateSource.LINE:
                    pseMiscTrigSrc = TriggerSource.PowerLine;
                    break;
                case GateSource.SPARE1:
                case GateSource.SPARE2:
                case GateSource.SPARE3:
                case GateSource.SPARE4:
                case GateSource.SPARE5:
                case GateSource.SPARE6:
                case GateSource.SPARE7:
                case GateSource.SPARE8:
                    // PXI
                    pseMiscTrigSrc = TriggerSource.Rpg;
                    break;
                default:
                    pseMiscTrigSrc = TriggerSource.Immediate;
                    break;
            }
            return pseMiscTrigSrc;
        }

        #endregion

        #region Event Handling
        /// <summary>
        /// Registers a handler only once, so a second add with the same delegate keeps the first
        /// Guid. Above 200 handlers a critical trace is written, but the add still succeeds.
        /// </summary>
        public void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid)
        {
            lock (this)
            {
                if (m_CompleteEventsHashtable == null)
                {
                    m_CompleteEventsHashtable = new Hashtable();
                }
                if (!m_CompleteEventsHashtable.ContainsKey(handler))
                {
                    m_CompleteEventsHashtable.Add(handler, guid);
                    if (m_CompleteEventsHashtable.Count > 200)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical,
                            "SteppedBucketsAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
                    }
                }
            }
        }

        /// <summary>
        /// Removes by delegate only; the Guid argument is not used.
        /// </summary>
        public void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid)
        {
            lock (this)
            {
                if (m_CompleteEventsHashtable != null)
                {
                    m_CompleteEventsHashtable.Remove(handler);
                }
            }
        }

        /// <summary>
        /// The null check runs before the lock is taken, because with no table yet there is nothing
        /// to notify.
        /// </summary>
        public void FireComplete(object sender, object args)
        {
            if (m_CompleteEventsHashtable == null)
            {
                return;
            }
            lock (this)
            {
                PhysicsResultEventArgs resultArgs = args as PhysicsResultEventArgs;
                // A result without a request ID gets the current one before any handler sees it.
                if (resultArgs != null && resultArgs.RequestID == Guid.Empty)
                {
                    resultArgs.SetRequestID(CurrentRequestID);
                }

                // Work on a copy so disconnected clients can be removed while notifying
                ArrayList handlers = new ArrayList(m_CompleteEventsHashtable.Keys);
                // Loops over a copy of the keys, so disconnected handlers can be removed from the
                // table inside the loop.
                foreach (object entry in handlers)
                {
                    CompleteEventHandler handler = null;
                    try
                    {
                        handler = (CompleteEventHandler)entry;
                        Guid guid = (Guid)m_CompleteEventsHashtable[handler];
                        // A handler is called only when filtering is off or its registered Guid
                        // matches the running request.
                        if (EventFilterLevel == Agilent.Physics.EventFilterLevel.None || guid == m_Inputs.Guid)
                        {
                            // Remoting proxies are called through BeginInvoke, so the loop does
                            // not wait for a remote client. Local handlers run synchronously while
                            // the lock is held.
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
                    catch (Exception caughtException)
                    {
                        PhysicsTrace.TraceException("SteppedBucketsAlgorithm.FireComplete()", caughtException);
                        // Only socket failures, or a failed cast, remove the subscriber. Other
                        // handler exceptions are traced and the handler stays registered.
                        if (handler == null || caughtException is System.Net.Sockets.SocketException)
                        {
                            PhysicsTrace.Trace(TraceEventType.Critical,
                                "SteppedBucketsAlgorithm.FireComplete() - Client disconnected, removing from hashtable");
                            m_CompleteEventsHashtable.Remove(handler);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Completes an asynchronous remote call. EndInvoke rethrows the client's exception here,
        /// and a socket failure removes that client while holding the lock.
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
            catch (Exception caughtException)
            {
                PhysicsTrace.TraceException("SteppedBucketsAlgorithm.CompleteCallback()", caughtException);
                if (handler == null || caughtException is System.Net.Sockets.SocketException)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical,
                        "SteppedBucketsAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");
                    lock (this)
                    {
                        m_CompleteEventsHashtable.Remove(handler);
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same registration rules as the complete-event table, for incremental data.
        /// </summary>
        public void AddNewDataEventHandler(NewDataEventHandler handler, Guid guid)
        {
            lock (this)
            {
                if (m_NewDataEventsHashtable == null)
                {
                    m_NewDataEventsHashtable = new Hashtable();
                }
                if (!m_NewDataEventsHashtable.ContainsKey(handler))
                {
                    m_NewDataEventsHashtable.Add(handler, guid);
                    if (m_NewDataEventsHashtable.Count > 200)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical,
                            "SteppedBucketsAlgorithm.AddNewDataEventHandler() - Number of event handlers > 200, memory problems possible");
                    }
                }
            }
        }

        public void RemoveNewDataEventHandler(NewDataEventHandler handler, Guid guid)
        {
            lock (this)
            {
                if (m_NewDataEventsHashtable != null)
                {
                    m_NewDataEventsHashtable.Remove(handler);
                }
            }
        }

        /// <summary>
        /// Works like FireComplete: it stamps missing request IDs, filters by Guid, calls proxies
        /// asynchronously and removes clients whose calls fail with socket errors.
        /// </summary>
        public void FireNewData(object sender, object args)
        {
            if (m_NewDataEventsHashtable == null)
            {
                return;
            }
            lock (this)
            {
                PhysicsResultEventArgs resultArgs = args as PhysicsResultEventArgs;
                if (resultArgs != null && resultArgs.RequestID == Guid.Empty)
                {
                    resultArgs.SetRequestID(CurrentRequestID);
                }

                // Work on a copy so disconnected clients can be removed while notifying
                ArrayList handlers = new ArrayList(m_NewDataEventsHashtable.Keys);
                foreach (object entry in handlers)
                {
                    NewDataEventHandler handler = null;
                    try
                    {
                        handler = (NewDataEventHandler)entry;
                        Guid guid = (Guid)m_NewDataEventsHashtable[handler];
                        if (EventFilterLevel == Agilent.Physics.EventFilterLevel.None || guid == m_Inputs.Guid)
                        {
                            if (RemotingServices.IsTransparentProxy(handler.Target))
                            {
                                handler.BeginInvoke(this, args, new AsyncCallback(NewDataCallback), null);
                            }
                            else
                            {
                                handler(this, args);
                            }
                        }
                    }
                    catch (Exception caughtException)
                    {
                        PhysicsTrace.TraceException("SteppedBucketsAlgorithm.FireNewData()", caughtException);
                        if (handler == null || caughtException is System.Net.Sockets.SocketException)
                        {
                            PhysicsTrace.Trace(TraceEventType.Critical,
                                "SteppedBucketsAlgorithm.FireNewData() - Client disconnected, removing from hashtable");
                            m_NewDataEventsHashtable.Remove(handler);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asynchronous completion for new-data calls, matching CompleteCallback.
        /// </summary>
        public void NewDataCallback(IAsyncResult result)
        {
            NewDataEventHandler handler = null;
            try
            {
                AsyncResult asyncResult = (AsyncResult)result;
                handler = (NewDataEventHandler)asyncResult.AsyncDelegate;
                handler.EndInvoke(asyncResult);
            }
            catch (Exception caughtException)
            {
                PhysicsTrace.TraceException("SteppedBucketsAlgorithm.NewDataCallback()", caughtException);
                if (handler == null || caughtException is System.Net.Sockets.SocketException)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical,
                        "SteppedBucketsAlgorithm.NewDataCallback() - Client disconnected, removing from hashtable");
                    lock (this)
                    {
                        m_NewDataEventsHashtable.Remove(handler);
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same registration rules as the complete-event table, for trigger
        /// notifications.
        /// </summary>
        public void AddTriggerEventHandler(EventHandler handler, Guid guid)
        {
            lock (this)
            {
                if (m_TriggerEventsHashtable == null)
                {
                    m_TriggerEventsHashtable = new Hashtable();
                }
                if (!m_TriggerEventsHashtable.ContainsKey(handler))
                {
                    m_TriggerEventsHashtable.Add(handler, guid);
                    if (m_TriggerEventsHashtable.Count > 200)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical,
                            "SteppedBucketsAlgorithm.AddTriggerEventHandler() - Number of event handlers > 200, memory problems possible");
                    }
                }
            }
        }

        public void RemoveTriggerEventHandler(EventHandler handler, Guid guid)
        {
            lock (this)
            {
                if (m_TriggerEventsHashtable != null)
                {
                    m_TriggerEventsHashtable.Remove(handler);
                }
            }
        }

        /// <summary>
        /// The receiver calls this once SetupTriggerEventDelegates has wired it. Dispatch follows
        /// the same rules as FireComplete.
        /// </summary>
        public void FireTrigger(object sender, EventArgs args)
        {
            if (m_TriggerEventsHashtable == null)
            {
                return;
            }
            lock (this)
            {
                PhysicsResultEventArgs resultArgs = args as PhysicsResultEventArgs;
                if (resultArgs != null && resultArgs.RequestID == Guid.Empty)
                {
                    resultArgs.SetRequestID(CurrentRequestID);
                }

                // Work on a copy so disconnected clients can be removed while notifying
                ArrayList handlers = new ArrayList(m_TriggerEventsHashtable.Keys);
                foreach (object entry in handlers)
                {
                    EventHandler handler = null;
                    try
                    {
                        handler = (EventHandler)entry;
                        Guid guid = (Guid)m_TriggerEventsHashtable[handler];
                        if (EventFilterLevel == Agilent.Physics.EventFilterLevel.None || guid == m_Inputs.Guid)
                        {
                            if (RemotingServices.IsTransparentProxy(handler.Target))
                            {
                                handler.BeginInvoke(this, args, new AsyncCallback(TriggerCallback), null);
                            }
                            else
                            {
                                handler(this, args);
                            }
                        }
                    }
                    catch (Exception caughtException)
                    {
                        PhysicsTrace.TraceException("SteppedBucketsAlgorithm.FireTrigger()", caughtException);
                        if (handler == null || caughtException is System.Net.Sockets.SocketException)
                        {
                            PhysicsTrace.Trace(TraceEventType.Critical,
                                "SteppedBucketsAlgorithm.FireTrigger() - Client disconnected, removing from hashtable");
                            m_TriggerEventsHashtable.Remove(handler);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asynchronous completion for trigger calls. A socket failure removes the client from the
        /// trigger table.
        /// </summary>
        public void TriggerCallback(IAsyncResult result)
        {
            EventHandler handler = null;
            try
            {
                AsyncResult asyncResult = (AsyncResult)result;
                handler = (EventHandler)asyncResult.AsyncDelegate;
                handler.EndInvoke(asyncResult);
            }
            catch (Exception caughtException)
            {
                PhysicsTrace.TraceException("SteppedBucketsAlgorithm.TriggerCallback()", caughtException);
                if (handler == null || caughtException is System.Net.Sockets.SocketException)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical,
                        "SteppedBucketsAlgorithm.TriggerCallback() - Client disconnected, removing from hashtable");
                    lock (this)
                    {
                        m_TriggerEventsHashtable.Remove(handler);
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same registration rules as the other tables. AddEventHandlers uses it to
        /// register OnWaitingForTrigger for the running request.
        /// </summary>
        public void AddWaitForTriggerEventHandler(WaitForTriggerEventHandler handler, Guid guid)
        {
            lock (this)
            {
                if (m_WaitForTriggerEventsHashtable == null)
                {
                    m_WaitForTriggerEventsHashtable = new Hashtable();
                }
                if (!m_WaitForTriggerEventsHashtable.ContainsKey(handler))
                {
                    m_WaitForTriggerEventsHashtable.Add(handler, guid);
                    if (m_WaitForTriggerEventsHashtable.Count > 200)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical,
                            "SteppedBucketsAlgorithm.AddWaitForTriggerEventHandler() - Number of event handlers > 200, memory problems possible");
                    }
                }
            }
        }

        public void RemoveWaitForTriggerEventHandler(WaitForTriggerEventHandler handler, Guid guid)
        {
            lock (this)
            {
                if (m_WaitForTriggerEventsHashtable != null)
                {
                    m_WaitForTriggerEventsHashtable.Remove(handler);
                }
            }
        }

        /// <summary>
        /// The receiver also calls this through m_FireWaitForTriggerDelegate. OnWaitingForTrigger
        /// is one of its subscribers while a hardware Execute runs.
        /// </summary>
        public void FireWaitForTrigger(object sender, object args)
        {
            if (m_WaitForTriggerEventsHashtable == null)
            {
                return;
            }
            lock (this)
            {
                PhysicsResultEventArgs resultArgs = args as PhysicsResultEventArgs;
                if (resultArgs != null && resultArgs.RequestID == Guid.Empty)
                {
                    resultArgs.SetRequestID(CurrentRequestID);
                }

                // Work on a copy so disconnected clients can be removed while notifying
                ArrayList handlers = new ArrayList(m_WaitForTriggerEventsHashtable.Keys);
                foreach (object entry in handlers)
                {
                    WaitForTriggerEventHandler handler = null;
                    try
                    {
                        handler = (WaitForTriggerEventHandler)entry;
                        Guid guid = (Guid)m_WaitForTriggerEventsHashtable[handler];
                        if (EventFilterLevel == Agilent.Physics.EventFilterLevel.None || guid == m_Inputs.Guid)
                        {
                            if (RemotingServices.IsTransparentProxy(handler.Target))
                            {
                                handler.BeginInvoke(this, args, new AsyncCallback(WaitForTriggerCallback), null);
                            }
                            else
                            {
                                handler(this, args);
                            }
                        }
                    }
                    catch (Exception caughtException)
                    {
                        PhysicsTrace.TraceException("SteppedBucketsAlgorithm.FireWaitForTrigger()", caughtException);
                        if (handler == null || caughtException is System.Net.Sockets.SocketException)
                        {
                            PhysicsTrace.Trace(TraceEventType.Critical,
                                "SteppedBucketsAlgorithm.FireWaitForTrigger() - Client disconnected, removing from hashtable");
                            m_WaitForTriggerEventsHashtable.Remove(handler);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asynchronous completion for wait-for-trigger calls. A socket failure removes the client
        /// from that table.
        /// </summary>
        public void WaitForTriggerCallback(IAsyncResult result)
        {
            WaitForTriggerEventHandler handler = null;
            try
            {
                AsyncResult asyncResult = (AsyncResult)result;
                handler = (WaitForTriggerEventHandler)asyncResult.AsyncDelegate;
                handler.EndInvoke(asyncResult);
            }
            catch (Exception caughtException)
            {
                PhysicsTrace.TraceException("SteppedBucketsAlgorithm.WaitForTriggerCallback()", caughtException);
                if (handler == null || caughtException is System.Net.Sockets.SocketException)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical,
                        "SteppedBucketsAlgorithm.WaitForTriggerCallback() - Client disconnected, removing from hashtable");
                    lock (this)
                    {
                        m_WaitForTriggerEventsHashtable.Remove(handler);
                    }
                }
            }
        }
        #endregion
    }
}
