using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;

using HADS;
using Agilent.ObtPhysics;
using Agilent.Physics;
using Agilent.Physics.Logging;

namespace Agilent.SAPhysics.Alignment
{
    /// <summary>
    /// Alignment algorithm to be used for running alignments in CD's
    /// </summary>
    public class PimAlignmentAlgorithm : AlignmentAlgorithm
    {
        /// <summary>
        /// class to store PIM access
        /// </summary>
        private IPimDiagAccess m_pimObject;

        /// <summary>
        /// PIM alignment before time
        /// </summary>
        private DateTime mPowerOnTime = DateTime.Now;


        /// <summary>
        /// id to run a alignment
        /// </summary>
        private int m_alignmentId;

        /// <summary>
        /// name given to the alignment
        /// </summary>
        private string m_alignmentName;

        /// <summary>
        /// alignment group
        /// </summary>
        private string m_alignmentGroup;

        /// <summary>
        /// run all alignment now
        /// </summary>
        private bool m_IsAlignAllNow;

        /// <summary>
        /// align during power up
        /// </summary>
        private bool m_IsPowerUpAlign;

        /// <summary>
        /// qualifier needed to run a full alignment
        /// </summary>
        private int m_Setup;

        /// <summary>
        /// prevent dividing by value temperature
        /// 
        /// -999 os the canned value returned from the hardware if the 
        /// thermometer if not present
        /// 
        /// -9999 is returned from the hardware if the physics does not pass
        /// a valid index (meaning requiest was not hardware version); this
        /// should only happen if physics is not initialized (going away)
        /// </summary>
        private const double m_InvalidTemperatureValue = -999.0;

        /// <summary>
        /// Static, so one value is shared by every instance. Only the TemperatureCorrections
        /// alignment writes it, and DisableTemperatureCompensation reads it. It is volatile so
        /// readers on other threads see the last write.
        /// </summary>
        private static volatile bool m_DisableTempComp = false;


        /// <summary>
        /// True while power-up mode lasts. In that mode checks measure time from object creation
        /// and ignore temperature. The first UpdateDateTimeAndTempOfLastAlignment clears it.
        /// </summary>
        private bool m_allAlignInPowerOnUpdate;
        /// <summary>
        /// conssruct alignment algorithm with values
        /// </summary>
        /// <param name="server">physics server</param>
        /// <param name="pimObject">physics PIM index</param>
        /// <param name="alignmentId">id of the alignment</param>
        /// <param name="alignmentName">name of alignment</param>
        /// <param name="alignmentGroup">group name of alignment</param>
        /// <param name="IsAlignAllNow">run all now flag</param>
        /// <param name="IsPowerUpAlign">align on powerup flag</param>
        /// <param name="IsFactoryAlign">factory only alignment flag</param>
        /// <param name="setup">parameter=</param>
        /// <param name="realignmentTempIntervalInDegC">temperature change for running a realignment</param>
        /// <param name="realignmentTimeIntervalInHours">time change for running a realignment</param>
        /// <param name="refTemperatureIndex">temperature index used for the alignment</param>
        public PimAlignmentAlgorithm(PhysicsServer server, IPimDiagAccess pimObject,
          int alignmentId, string alignmentName, string alignmentGroup,
          bool IsAlignAllNow, bool IsPowerUpAlign, bool IsFactoryAlign, int setup,
          double realignmentTempIntervalInDegC, TimeSpan realignmentTimeIntervalInHours, 
          int refTemperatureIndex)
          : base(server)
        {
            // store the values away
            m_pimObject = pimObject;
            if (m_pimObject is IPimReceiver )
            {
                m_AlignmentThermometerIndex = 0;
            }
            else
            {
                m_AlignmentThermometerIndex = 2;
            }

            m_alignmentId = alignmentId;
            m_alignmentName = alignmentName;
            m_alignmentGroup = alignmentGroup;
            m_IsAlignAllNow = IsAlignAllNow;
            m_allAlignInPowerOnUpdate = IsPowerUpAlign;
            m_IsPowerUpAlign = IsPowerUpAlign;
            m_RealignmentTempIntervalInDegC = realignmentTempIntervalInDegC;
            m_RealignmentTimeIntervalInHours = realignmentTimeIntervalInHours;
            m_turnOffAutoAlignment = IsFactoryAlign;
            // This replaces the receiver/other default chosen above, so the thermometer index used
            // by checks is the one given by refTemperatureIndex.
            m_AlignmentThermometerIndex = refTemperatureIndex;
            m_Setup = setup;
            // Every instance of this class uses the improved method; the other cases in
            // CheckAlignmentRequirements apply only if this field is changed later.
            m_RealignmentTempIntervalMethod = ExpirationMethod.ImprovedExpiration;
            // prepare to access the alignment history.
            m_StatusReporter = StatusReporter.Instance;

            m_AlignHardware = true;
            // pimObject is used here, so it must not be null when this constructor runs.
            string fileNameFromHardware = pimObject.GetAlignmentFileHistoryName();
            string model = HardwareFactory.Instance.HardwareManager.m_HWConstructInfo.InstrumentModelNumber;

            if ((model == "M9420A") || (model == "M9421A"))
            {
                //Check latest folder structure: (But Oxcart alignment folder may not exist when running on old instr SW)
                //The location for 42/43GHz instrument is:
                //C:\ProgramData\Keysight\X-Series Instrument\AlignDataStorage\<module name>_alignHistoryData.dat
                if (System.IO.Directory.Exists("C:\\ProgramData\\Keysight\\X-Series Instrument\\AlignDataStorage"))
                {
                    m_alignHistoryFilename = System.IO.Path.Combine("C:\\ProgramData\\Keysight\\X-Series Instrument\\AlignDataStorage\\", fileNameFromHardware);
                }
                else
                {
                    //If model is M9420A or M9421A, it means we are initializing an 42/43 instr. But align data storage folder doesn't exists. It may be not create at the 1st 42/43 instrument inital
                    //In this case, we need to find out the "Keysight\X-Series Instrument" and "Agilent\X-Series Instrument" folder
                    //One design point is: as new align data storage folder is "C:\ProgramData\Keysight\X-Series Instrument", we need to create "Agilent\X-Series Instrument" folder instead of Keysight folder

                    string alignmentPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Keysight\X-Series Instrument\");
                    string deprecatePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Agilent\X-Series Instrument\");

                    if (System.IO.Directory.Exists(alignmentPath))
                    {
                        m_alignHistoryFilename = System.IO.Path.Combine(alignmentPath, fileNameFromHardware);
                    }
                    else if (System.IO.Directory.Exists(deprecatePath))
                    {
                        m_alignHistoryFilename = System.IO.Path.Combine(deprecatePath, fileNameFromHardware);
                    }
                    else
                    {
                        //If none of the folder exists (Ex: in Keysight\X-Series Instrument ,Agilent\X-Series Instrument folder are both not exists).  We will use "C:\"
                        m_alignHistoryFilename = System.IO.Path.Combine("C:\\", fileNameFromHardware);
                    }
                }
            }
            else
            {
                string hardwareConfigType = "_" + HardwareFactory.Instance.HardwareManager.HardwareConfigurationGroup;
                // Inserts "_<group>" before the last four characters, which assumes a
                // four-character extension. Example: "abc.dat" with group "G" becomes "abc_G.dat".
                // A name shorter than four characters throws.
                fileNameFromHardware = fileNameFromHardware.Insert(fileNameFromHardware.Length - 4, hardwareConfigType);
                // For 70m_M9391B platform, all E:\CalDataStorage\ are changed to E:\AlignDataStorage\ 
                if (System.IO.Directory.Exists("E:\\AlignDataStorage"))
                {
                    m_alignHistoryFilename = System.IO.Path.Combine("E:\\AlignDataStorage\\", fileNameFromHardware);
                }
                else
                {
                    //Keep the OX cart solution for all other target platform.
                    string pinkertonAlignmentPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Agilent\X-Series Instrument\");
                    if (!System.IO.Directory.Exists(pinkertonAlignmentPath))
                    {
                        // When no known folder exists, the history file goes in the root of C:.
                        pinkertonAlignmentPath = "c:\\";
                    }

                    m_alignHistoryFilename = System.IO.Path.Combine(pinkertonAlignmentPath, fileNameFromHardware);
                }
            }

            

            // start the data structure with the memory copy of when the
            // alignment needs to be run.
            if ((m_pimObject != null) && (DateTimeAndTempOfLastAlignment == null))
            {
                this.DateTimeAndTempOfLastAlignment = new TimeTemperatureStamp();

                double temp;
                DateTime time;
                m_pimObject.GetTimeandTemperatureOfAlignment(m_alignmentId, out temp, out time);
                DateTimeAndTempOfLastAlignment.Time = time;
                DateTimeAndTempOfLastAlignment.Temperature = new double[] { temp };
            }
        }

        #region Access

        /// <summary>
        /// Temperature of the last alignment
        /// </summary>
        public override double TempOfLastAlignmentInDegC
        {
            // This needs the stamp created in the constructor and is only valid while that array
            // holds at least one entry.
            get { return DateTimeAndTempOfLastAlignment.Temperature[0]; }
        }

        #endregion

        #region IPhysicsAlgorithm methods

        /// <summary>
        /// Execute the algorihtm
        /// </summary>
        public override void Execute()
        {
            // When RunBegin refuses, nothing runs: no status change, no history entry and no
            // RunEnd.
            if (!RunBegin())
            {
                return;
            }

            try
            {
                if (m_pimObject == null)
                {
                    // Thrown inside the try, so it is reported as FAIL and RunEnd still runs.
                    throw new Exception("Hardware not available");
                }

                // set the status to running
                ExecutionStatus = Agilent.Physics.ExecutionStatus.RUNNING;
                // The header goes into the history file before the alignment runs, so it exists
                // even if the run throws.
                WirteHeaderInfoIntoHistoryFile();

                if (m_alignmentName == "TemperatureCorrections")
                {
                    IPimReceiver receiver = m_pimObject as IPimReceiver;
                    if (receiver != null)
                    {
                        // Data must be a boxed bool here; anything else throws and the run is
                        // reported as FAIL. Turning compensation on also turns noise figure off on
                        // a receiver.
                        if ((bool)m_Inputs.Data == true)
                        {
                            receiver.NoiseFigure = false;
                        }
                    }

                    // A Data value of false disables temperature compensation for all instances.
                    m_DisableTempComp = !((bool)(m_Inputs.Data));
                }

                // run the alignment.
                //  execute the alignment algorithm
                //  if the run passes; store the new results into hardware
                //  set the error if an error occurs
                if (m_pimObject.RunSingleAlignment(m_alignmentId, m_Setup))
                {
                    insertError(ReportEnumType.PASS, m_alignmentName + ": Passed.");
                }
                else
                {
                    insertError(ReportEnumType.FAIL, m_alignmentName + ": Failed. ");
                    PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Error, m_alignmentName + ": Failed. ");
                }

                // update this algorithms time and temperature block
                // --- has to be done here in case things are aborted.
                UpdateDateTimeAndTempOfLastAlignment();

            }
            catch (Exception e)
            {
                PhysicsTrace.TraceException(string.Format("{0}.Execute()", m_alignmentName), e);
                insertError(ReportEnumType.FAIL, string.Format("{0}.Execute(): Failed - {1}", m_alignmentName, e.ToString()));
                m_errorInAlignmentAlgorithm = true;
            }
            finally
            {

                // no matter what; say we're done w/ the file
                ExecutionStatus = Agilent.Physics.ExecutionStatus.DONE;

                RunEnd();
            }
        }

        #endregion


        #region AlignmentAlgorithm methods

        /// <summary>
        /// get the alignment group of this algorihtm
        /// </summary>
        /// <returns>alignment's group</returns>
        public override string AlignmentGroup()
        {
            return m_alignmentGroup;
        }

        /// <summary>
        /// get the alignment name
        /// </summary>
        /// <returns>alignment's name</returns>
        public override string AlignmentName()
        {
            return m_alignmentName;
        }

        /// <summary>
        /// the run all now flag
        /// </summary>
        /// <returns>true is the run all now is set</returns>
        public override bool IsAlignAllNow()
        {
            return m_IsAlignAllNow;
        }

        /// <summary>
        /// the align on power up flag
        /// </summary>
        /// <returns>true if align at power-up is set</returns>
        public override bool IsPowerUpAlign()
        {
            return m_IsPowerUpAlign;
        }

        /// <summary>
        /// is sceduled alignment
        /// </summary>
        public override bool IsScheduledAlignment()
        {
            return false;
        }

        /// <summary>
        /// temperature change at which this algortithm needs to be run again
        /// </summary>
        public override double RealignmentTempIntervalInDegC
        {
            get { return m_RealignmentTempIntervalInDegC; }
        }

        /// <summary>
        /// updates the member storing the time and temp of last alignment
        /// </summary>
        protected override void UpdateDateTimeAndTempOfLastAlignment()
        {
            // CheckAlignmentRequirements calls this while already holding the same lock. Monitor
            // is re-entrant for the owning thread, so this does not block.
            Monitor.Enter(m_alignmentRequiredLock);
            try
            {
                // Cleared before the hardware read, so power-up mode ends even if that read
                // throws.
                m_allAlignInPowerOnUpdate = false;
                double temp;
                DateTime time;

                // get the time and temperature of the last successful align.
                m_pimObject.GetTimeandTemperatureOfAlignment(m_alignmentId, out temp, out time);

                DateTimeAndTempOfLastAlignment.Time = time;
                // This writes into the array created in the constructor instead of replacing it.
                DateTimeAndTempOfLastAlignment.Temperature[0] = temp;
            }
            catch (Exception e)
            {
                PhysicsTrace.TraceException("AlignmentHistory access exception AlignmentAlgorithm::UpdateDateTimeAndTempOfLastAlignment", e);
            }
            finally
            {
                Monitor.Exit(m_alignmentRequiredLock);
            }
        }

        /// <summary>
        /// refresh the time/temp stored in the object
        /// </summary>
        protected override void RefreshDateTimeAndTempOfLastAlignment()
        {
            // In power-up mode the stored stamp is not reread from hardware.
            if (m_allAlignInPowerOnUpdate)
            {
                return;
            }
            UpdateDateTimeAndTempOfLastAlignment();
        }

        /// <summary>
        /// check to see if this alignment needs to be rerun
        /// </summary>
        /// <param name="ttStamp">Temperature/time stamp</param>
        /// <returns>true = rerun alignment</returns>
        public override bool CheckAlignmentRequirements(ITimeTemperatureStamp ttStamp)
        {
            // stop if we can't do an alignment
            bool alignmentRequired = false;
            // Only when m_AlignHardware is set can this return true. Factory-only alignments
            // always answer false.
            if (m_AlignHardware)
            {
                if (m_turnOffAutoAlignment)
                {
                    return false;
                }
                Monitor.Enter(m_alignmentRequiredLock);
                try
                {
                    // numerical comparison error value.  If the value is greater then this
                    // then the alignment is out of date
                    double newValue = 0.0;
                    double tempErrorValue = 0.0;

                    // get the new time and temperature stamp for this alignment.
                    RefreshDateTimeAndTempOfLastAlignment();
                    TimeSpan deltaTime = ttStamp.Time - DateTimeOfLastAlignment;
                    if (m_allAlignInPowerOnUpdate)
                    {
                        deltaTime = ttStamp.Time - mPowerOnTime;
                    }

                    // check the temperature.
                    if (m_AlignmentThermometerIndex < ttStamp.Temperature.Length)
                    {
                        tempErrorValue = Math.Abs(ttStamp.Temperature[m_AlignmentThermometerIndex] - TempOfLastAlignmentInDegC);
                    }

                    // In power-up mode temperature is ignored and time counts from object
                    // creation.
                    if (m_allAlignInPowerOnUpdate)
                    {
                        tempErrorValue = 0.0;
                    }

                    switch (m_RealignmentTempIntervalMethod)
                    {
                        case ExpirationMethod.ClassicExpiration:
                            {
                                // if the temperature method; return T + sqrt(H)
                                // where H = hours elapsed - T=temperature elapsed
                                newValue = Math.Sqrt(deltaTime.TotalHours);
                                // Example: 4 hours elapsed and a 0.5 degC change give 0.5 +
                                // sqrt(4) = 2.5, which requires realignment when the interval is
                                // below 2.5.
                                if ((tempErrorValue + newValue) > RealignmentTempIntervalInDegC)
                                {
                                    alignmentRequired = true;
                                }
                            }
                            break;
                        case ExpirationMethod.ImprovedExpiration:
                            {
                                // the improved method realigns when the time interval has passed
                                // or when T^2 (T = temperature elapsed) exceeds the squared interval
                                if (deltaTime > RealignmentTimeIntervalInHours)
                                {
                                    alignmentRequired = true;
                                }
                                // Squaring compares magnitudes. Example: with an interval of 3
                                // degC, a 3.2 degC delta gives 10.24 > 9 and triggers realignment;
                                // a delta of exactly 3 does not.
                                if ((tempErrorValue * tempErrorValue) > (RealignmentTempIntervalInDegC * RealignmentTempIntervalInDegC))
                                {
                                    alignmentRequired = true;
                                }
                            }
                            break;
                        case ExpirationMethod.ExpirationTemperatureOnly:
                            {
                                // realign only when T^2 (T = temperature elapsed) exceeds the squared interval
                                if ((tempErrorValue * tempErrorValue) > (RealignmentTempIntervalInDegC * RealignmentTempIntervalInDegC))
                                {
                                    alignmentRequired = true;
                                }
                            }
                            break;
                    }

                    // Forcing overrides every expiration result.
                    if (m_ForceAutoAlignment)
                    {
                        alignmentRequired = true;
                    }

                    bool writeToHistoryFile = false;
                    // The history file is written only on a change to "required". Later checks
                    // that stay required add no more lines.
                    if ((alignmentRequired == true) && (AlignmentRequiredState != alignmentRequired))
                    {
                        writeToHistoryFile = true;
                    }

                    AlignmentRequiredState = alignmentRequired;

                    if (writeToHistoryFile)
                    {
                        StringBuilder buffer = new StringBuilder();
                        if (m_allAlignInPowerOnUpdate)
                        {
                            buffer.Append(" Time elapsed (from App Start): ");
                        }
                        else
                        {
                            buffer.Append(" Time elapsed (from last Alignment): ");
                        }
                        buffer.Append(deltaTime.TotalHours.ToString("f4"));
                        buffer.Append(" hours; Temp delta: ");
                        buffer.Append(tempErrorValue.ToString());
                        buffer.Append(" degC; ");
                        if (m_allAlignInPowerOnUpdate)
                        {
                            // This text is fixed and is not taken from
                            // RealignmentTimeIntervalInHours.
                            buffer.Append(" Time interval to wait: 0.75 Hours");
                        }
                        else
                        {
                            buffer.Append(" Time interval supported: ");
                            buffer.Append(RealignmentTimeIntervalInHours.TotalHours.ToString("f4"));
                        }
                        buffer.Append(" Temperature interval support: ");
                        buffer.Append(RealignmentTempIntervalInDegC.ToString());

                        WriteAlignmentRequiredToFile(buffer.ToString());
                    }
                }
                catch (Exception e)
                {
                    // The exception is swallowed. The method returns whatever alignmentRequired
                    // held when it occurred, and AlignmentRequiredState may be left unchanged.
                    PhysicsTrace.TraceException("AlignmentHistory access exception AlignmentAlgorithm.AlignmentRequired", e);
                    // won't run the alignment; must write something for the trace to let
                    // Alignment experts what the issue is.
                }
                finally
                {
                    Monitor.Exit(m_alignmentRequiredLock);
                }
            }

            // return the new value
            return alignmentRequired;
        }
        #endregion

        /// <summary>
        /// This method writes the name of the alignment is started to the alignment history file
        /// </summary>
        private void WirteHeaderInfoIntoHistoryFile()
        {
            if (m_AlignHardware)
            {
                // No header is written for CurrentSystemTemperature or for anything in the
                // Corrections group.
                if ((AlignmentName().CompareTo("CurrentSystemTemperature") != 0) && (AlignmentGroup().CompareTo("Corrections") != 0))
                {
                    StreamWriter file = null;
                    StringBuilder buf = new StringBuilder();
                    // A bare object's ToString yields "System.Object", so such a header counts as
                    // no header.
                    if ((m_Inputs.AlignmentHeader != null) && (string.Compare(m_Inputs.AlignmentHeader.ToString(), "System.Object") != 0))
                    {
                        buf.Append(m_Inputs.AlignmentHeader.ToString());

                        IPimDiagAccess receiverDiagAccess = HardwareFactory.Instance.HardwareManager.GetReceiver() as IPimDiagAccess;
                        string[] assemblyInfo;
                        if (receiverDiagAccess != null)
                        {
                            receiverDiagAccess.GetAssemblyHeader(out assemblyInfo);
                            foreach (var assemblyInfoLine in assemblyInfo)
                            {
                                // Fields are comma-separated. Field 0 is the tag, field 2 the
                                // manufacturing number and field 3 the serial number, so a
                                // matching line needs at least four fields. Only the first
                                // matching line is used.
                                string[] assemblyInfoSplit = assemblyInfoLine.Split(',');

                                if (assemblyInfoSplit[0] == "142")   //RF Front End Module tlv
                                {
                                    buf.Append("Running alignment(s) on module with:");
                                    buf.Append(Environment.NewLine);
                                    buf.Append(string.Format("    Serial Number: {0}", assemblyInfoSplit[3]));
                                    buf.Append(Environment.NewLine);
                                    buf.Append(string.Format("    Manufacturing Number: {0}", assemblyInfoSplit[2]));
                                    buf.Append(Environment.NewLine);
                                    break;
                                }
                            }
                        }
                        buf.Append(Environment.NewLine);
                    }
                        // The name and start time are written whenever the header is not skipped,
                        // with or without AlignmentHeader.
                        buf.Append(Environment.NewLine);
                        buf.Append(AlignmentName());
                        buf.Append(string.Format(" Alignment: Started At {0}", System.DateTime.Now.ToString()));
                        buf.Append(Environment.NewLine);
                        try
                        {
                            // The file is opened for each header and always closed. Open or write
                            // failures propagate to Execute, which reports FAIL.
                            file = OpenAlignHistoryFile();

                            if ((file != null) && (buf != null) && (buf.Length > 0))
                            {
                                file.Write(buf.ToString());
                                file.Flush();
                            }
                        }
                        finally
                        {
                            if (file != null)
                            {
                                file.Close();
                            }
                        }
                    }
                }
            }

        /// <summary>
        /// We cannot run temperature because it turns off the HPF and that messes with the alignments
        /// </summary>
        static public bool DisableTemperatureCompensation
        {
            // This reflects the last TemperatureCorrections run in any instance and is false until
            // one has run.
            get { return m_DisableTempComp; }
        }
    }
}
