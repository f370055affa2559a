// Stand-in for the simulated source's signal generation: it plays a CRFSPlay step list by setting its output
// (frequency, level, RF on/off) step after step, which the simulated receiver sees through the loopback.
// A step that waits for a trigger plays on SwTrigger; a step that is not continuous hands on to the
// free-running step after it.
using System.Collections.Generic;
using Agilent.Physics;
using Agilent.SAPhysics.CRFSPlay;
using HADS.SigGen;

namespace Agilent.ObtPhysics
{
    public partial class PimVirtualSource : IPimSharingResources
    {
        /// <summary>Settle time of a step that changes the frequency, in seconds.</summary>
        public const float FrequencySettleTime = 500e-6f;

        /// <summary>Settle time of a step that changes only the level, in seconds.</summary>
        public const float LevelSettleTime = 100e-6f;

        private readonly object m_ListLock = new object();
        private List<TimeStepData> m_Steps;
        private AbortHandler m_AbortHandler;
        private bool m_SetUp;
        private bool m_Playing;
        private int m_CurrentStep = -1;
        private string m_WdifTrigger1User = "";

        public SigGenReturnCode InitiateSignalGeneration(CRFSPlayParameters parameters, AbortHandler abortHandler)
        {
            lock (m_ListLock)
            {
                m_Playing = false;
                m_SetUp = false;
                bool firstStepOnly = parameters.OperatingMode == CRFSOperatingMode.Normal || parameters.OperatingMode == CRFSOperatingMode.PowerSearch;
                m_Steps = firstStepOnly ? parameters.TimeStepData.GetRange(0, 1) : new List<TimeStepData>(parameters.TimeStepData);
                m_AbortHandler = abortHandler;
                return abortHandler != null && abortHandler.abortRequested() ? SigGenReturnCode.Aborted : SigGenReturnCode.Success;
            }
        }

        public SigGenReturnCode SetupSignalGeneration()
        {
            lock (m_ListLock)
            {
                if (m_Steps == null)
                {
                    return SigGenReturnCode.NotInitiated;
                }
                m_WdifTrigger1User = m_Steps.Exists(s => s.TriggerOut == CRFSTriggerOutput.WdifTrigger1) ? "Source" : "";
                m_SetUp = true;
                return SigGenReturnCode.Success;
            }
        }

        public SigGenReturnCode StartSignalGeneration()
        {
            lock (m_ListLock)
            {
                if (!m_SetUp)
                {
                    return SigGenReturnCode.NotInitiated;
                }
                if (m_AbortHandler != null && m_AbortHandler.abortRequested())
                {
                    return SigGenReturnCode.Aborted;
                }
                m_Playing = true;
                m_CurrentStep = -1;
                if (m_Steps[0].TriggerSource == CRFSTriggerSource.Free)
                {
                    PlayNextSteps();
                }
                return SigGenReturnCode.Success;
            }
        }

        public void SwTrigger()
        {
            lock (m_ListLock)
            {
                if (m_Playing)
                {
                    PlayNextSteps();
                }
            }
        }

        public void stop()
        {
            lock (m_ListLock)
            {
                m_Playing = false;
                m_WdifTrigger1User = "";
                SetOutput(Frequency, Level, false);
            }
        }

        public void CleanupSignalGeneration()
        {
            lock (m_ListLock)
            {
                m_SetUp = false;
                m_AbortHandler = null;
            }
        }

        /// <summary>Plays the next step, then each free-running step after a step that does not hold.</summary>
        private void PlayNextSteps()
        {
            while (m_CurrentStep + 1 < m_Steps.Count)
            {
                TimeStepData step = m_Steps[++m_CurrentStep];
                SetOutput(step.Frequency, step.Amplitude, step.RFOutputOn);
                bool holds = step.PlaybackMode == CRFSPlaybackMode.Continuous || step.PlaybackMode == CRFSPlaybackMode.ContinuousSeamless;
                if (holds || m_CurrentStep + 1 == m_Steps.Count || m_Steps[m_CurrentStep + 1].TriggerSource != CRFSTriggerSource.Free)
                {
                    break;
                }
            }
        }

        /// <summary>A step settles when it changes the frequency or the level of the step before it (of the output for the first).</summary>
        public void PreviewStepSettleTimes(CRFSPlayParameters parameters, out float[] settleTimes)
        {
            settleTimes = new float[parameters.TimeStepData.Count];
            double frequency = Frequency;
            double level = Level;
            for (int i = 0; i < settleTimes.Length; i++)
            {
                TimeStepData step = parameters.TimeStepData[i];
                settleTimes[i] = step.Frequency != frequency ? FrequencySettleTime : step.Amplitude != level ? LevelSettleTime : 0f;
                frequency = step.Frequency;
                level = step.Amplitude;
            }
        }

        /// <summary>Gives up the shared ports the source holds.</summary>
        public void ReleaseResources()
        {
            lock (m_ListLock)
            {
                m_WdifTrigger1User = "";
            }
        }

        public string GetWdifTrigger1User()
        {
            lock (m_ListLock)
            {
                return m_WdifTrigger1User;
            }
        }
    }
}
