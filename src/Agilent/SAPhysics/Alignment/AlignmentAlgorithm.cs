/*
 * Abstract base for alignment algorithms. Execute casts the request parameters and runs the
 * derived parameterless Execute. RunBegin and RunEnd bracket the work with status-reporter and
 * begin/end notifications, and FireComplete writes a history entry and then notifies completion
 * listeners. RunBegin creates m_Outputs, which FireComplete later reads, so RunBegin must run
 * first. Realignment is judged due by comparing the current time and temperature with the stamp of
 * the last alignment, using one of three expiration methods. The history file and last-alignment
 * stamp are guarded by m_alignmentRequiredLock, while the three handler tables are guarded by the
 * monitor on this.
 */
using System;
using System.Collections;


using System.Text;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using Agilent.Physics;
using Agilent.Physics.Logging;
using System.Threading;
using System.IO;
using Agilent.ObtPhysics;



namespace Agilent.SAPhysics.Alignment
{
/// <summary>
/// Summary description for AlignmentAlgorithm.
/// </summary>
public abstract class AlignmentAlgorithm : PhysicsAlgorithm, IPhysicsAlignmentAlgorithm2, IAlignmentEventsAlgorithm
{

	#region Fields

	// Alignment expiration
	public const int ExpirationMethodIndex = 96485; // for asking auto alignment expiration in config file
	/// <summary>
	/// Chooses how CheckAlignmentRequirements combines elapsed time and temperature change; the
	/// numeric values are fixed and should not be renumbered.
	/// </summary>
	public enum	ExpirationMethod { ClassicExpiration = 0, ImprovedExpiration = 1, ExpirationTemperatureOnly = 2 };
	public const string GlobalAutoAlignmentExpirationFile = "AutoAlignmentExpirationMethod";

	// class members (in a base alignment these should all be private with protected accessors)
	protected bool m_AlignmentRequired;
	protected string m_AlignmentType;
	/// <summary>
	/// Set by Execute from the incoming request; its TotalCount and CurrentIndex tell where this
	/// run sits in a sequence, which decides status-reporter calls, history-file truncation and the
	/// end-time footer.
	/// </summary>
	protected AlignmentParameters m_Inputs;
	protected HADS.ResourceManager m_ResourceManager;
	
	// alignment expiration
	protected double m_RealignmentTempIntervalInDegC;
	/// <summary>
	/// Despite the name this is a TimeSpan, compared directly against the elapsed time in
	/// ImprovedExpiration.
	/// </summary>
	protected TimeSpan m_RealignmentTimeIntervalInHours;
	protected ExpirationMethod m_RealignmentTempIntervalMethod;
	/// <summary>
	/// Index into the temperature arrays of the time/temperature stamps; when it is past the array
	/// end the temperature delta is treated as zero.
	/// </summary>
	protected int m_AlignmentThermometerIndex;

	/// <summary>
	/// Set by the limit checks, error checks and PublishAlignmentInfo, and cleared only by
	/// RunBegin; RunEnd clears the required state only while this is false.
	/// </summary>
	protected bool m_errorInAlignmentAlgorithm;

	protected Agilent.ObtPhysics.StatusReporter m_StatusReporter;
	/// <summary>
	/// When false, RunBegin returns false, no expiration checks run and nothing is written to the
	/// history file.
	/// </summary>
	protected bool m_AlignHardware;

	/// <summary>
	/// Read and written only through the virtual DateTimeAndTempOfLastAlignment property, so
	/// derived classes may keep the stamp elsewhere.
	/// </summary>
	private TimeTemperatureStamp m_DateTimeAndTempOfLastAlignment;

	protected CompleteEventArgs m_Outputs;
	protected string m_CoupledAlignments = null;

	/// <summary>
	/// State is stored on the instance given by ServerAlignmentAlgorithm, which falls back to this
	/// one, so a client-side object and its server-side counterpart can share one flag.
	/// </summary>
	public bool AlignmentRequiredState
	{
		get
		{
			return ServerAlignmentAlgorithm.m_AlignmentRequired;
		}
		set
		{
			ServerAlignmentAlgorithm.m_AlignmentRequired = value;	
		}
	}
	
	/// <summary>
	/// Set by ForceAutoAlignment and cleared in RunEnd after an error-free run; while set, every
	/// expiration check reports required.
	/// </summary>
	protected bool m_ForceAutoAlignment = false;

	/// <summary>
	/// Starts true, which makes CheckAlignmentRequirements return false until a derived class
	/// clears it.
	/// </summary>
	protected bool m_turnOffAutoAlignment = true;

	public ExpirationMethod RealignmentTempIntervalMethod
	{
		get { return m_RealignmentTempIntervalMethod; }
	}

	protected bool m_UsePreselectorForInputCheck = false;

	/// <summary>
	/// Size threshold in bytes above which OpenAlignHistoryFile recreates the history file at the
	/// start of a sequence.
	/// </summary>
	private static int m_alignmentHistoryLimitInBytes = 10000000;  // limit alignment history file to 10 megabytes.

	public bool CheckInputPowerOverload 
	{
		get { return m_checkInputPowerOverload;}
		set { m_checkInputPowerOverload = value; }
	}

	public bool CheckFrontEndCalPower
	{
	    get { return m_checkInputPower; }
	    set { m_checkInputPower = value; }
	}

	public double InputPowerCheckOffset
	{
	    get { return m_inputPowerCheckOffset; }
	    set { m_inputPowerCheckOffset = value; }
	}

	public string AlignmentType
	{
		set { m_AlignmentType = value; }
	}

	protected int m_MaxPoints;

	protected static uint m_InitializerCount = 0;

	protected string m_alignHistoryFilename;

	/// <summary>
	/// Static, so setting InputPowerCheckOffset through any instance changes it for every alignment
	/// algorithm.
	/// </summary>
	private static double m_inputPowerCheckOffset;
	/// <summary>
	/// Read by CheckErrorsInRequestOutput: when true, an error mentioning "Overload" sets
	/// m_checkInputPowerOverload instead of reporting a failure.
	/// </summary>
	private bool m_checkInputPower;
	private bool m_checkInputPowerOverload = false;

	/// <summary>
	/// Guards the last-alignment stamp and history-file writes, and is shared between a client-side
	/// alignment and its server-side one.
	/// </summary>
	protected object m_alignmentRequiredLock;

	#endregion

	#region Construction

	public AlignmentAlgorithm(PhysicsServer server) : base(server)
	{
		// Both services are taken as process-wide singletons; the lock is created here so every
		// method that enters it can assume it is non-null.
		m_StatusReporter = Agilent.ObtPhysics.StatusReporter.Instance;
		m_ResourceManager = HADS.ResourceManager.Instance;			
		m_alignmentRequiredLock = new object();
	}

	#endregion

	#region Physics Interface

	public override void Execute(IPhysicsParameters parameters)
	{
		// A request of any other parameter type throws InvalidCastException here, before any work
		// runs.
		m_Inputs = (AlignmentParameters)parameters;

		Execute();

		// The derived Execute is expected to have filled m_Outputs (created in RunBegin); it
		// becomes the data returned to the caller.
		m_returnData = m_Outputs;
	}

	/// <summary>
	/// True, so the server runs alignments one at a time rather than alongside other algorithms.
	/// </summary>
	public override bool ExclusiveExecution { get { return true; } }

	/// <summary>
	/// Executes the action denoted by this object.
	/// </summary>
	public virtual void Execute(){}

	/// <summary>
	/// Call by any server side algorithm before attempting a pre calibration and/or alignment.
	/// </summary>
	public virtual bool RunBegin()
	{
		// Cleared at the start of each run so errors from a previous run do not block RunEnd from
		// clearing the required state.
		m_errorInAlignmentAlgorithm = false;

		// Determine whether the alignment is a "real" alignment or just a correction
		if (!AlignmentGroup().Equals("Corrections") || (AlignmentName().Equals("CurrentSystemTemperature") && m_Inputs.TotalCount > 1))
		{
			if (m_Inputs.TotalCount >= 1)
			{
				// SetAligning is raised once per sequence, on its first step (CurrentIndex 0), and
				// RunEnd clears it on the last step.
				if (m_Inputs.CurrentIndex == 0)
				{
					m_StatusReporter.SetAligning();
				}
			}

			// set the current alignment EVEN if it is a coupled alignment
			m_StatusReporter.SetCurrentAlignment(this.AlignmentName());
		}

		// A fresh result object is made for every run before FireBegin, so begin handlers and
		// later FireComplete see this run's outputs.
		m_Outputs = new CompleteEventArgs();

		FireBegin(this, m_Outputs);  // m_Outputs might or might not be used.

		// The return tells the derived algorithm whether to touch hardware: false when hardware
		// alignment is disabled or an abort is already pending.
		return ( m_AlignHardware && (!m_currentAbortHandler.abortRequested()) );
	}

	/// <summary>
	/// Call by any server side algorithm after attempting a pre calibration and/or alignment
	/// even if abort was requested. 
	/// </summary>
	public virtual void RunEnd()
	{
		if (!AlignmentGroup().Equals("Corrections") || (AlignmentName().Equals("CurrentSystemTemperature") && m_Inputs.TotalCount > 1))
		{
			if (m_Inputs.TotalCount >= 1)
			{
				// Aligning is cleared on the last step, or early if an abort was requested, so the
				// status never stays set after an aborted sequence.
				if (m_Inputs.CurrentIndex == (m_Inputs.TotalCount - 1) || m_currentAbortHandler.abortRequested())
				{	
					m_StatusReporter.ClearAligning();
				}
			}
		}
		
		// A run that reported any error leaves the required flag and force flag set, so the
		// alignment stays due.
		if (!m_errorInAlignmentAlgorithm)
		{
			AlignmentRequiredState = false;

			m_ForceAutoAlignment = false;
		}

		FireEnd(this, null);
	}

	/// <summary>
	/// Overrides the base class FireComplete() method.  Allows separation of Begin/Process/End and Complete.
	/// </summary>
	public override void FireComplete()
	{
		try
		{
			// Error information is attached before the history write so listeners receive it in
			// the completion arguments.
			m_Outputs.setInformation(RetrieveErrorInfo());
			System.Threading.Monitor.Enter(m_alignmentRequiredLock);
			// Runs under the lock because CheckAlignmentRequirements may append "REQUIRED" entries
			// to the same file concurrently.
			WriteAlignmentResultsToFile();			
			return;
		}
		catch (Exception e)
		{
			PhysicsTrace.TraceException("AlignmentHistory access exception AlignmentAlgorithm.FireComplete", e);
			return;
		}
		finally
		{
			// The finally releases the lock and fires completion even if the history write threw,
			// so listeners are always notified.
			System.Threading.Monitor.Exit(m_alignmentRequiredLock);
			FireComplete(this, m_Outputs);
		}
	}


	/// <summary>
	/// Derived classes call this method as they complete extra requests so only the last get written to the alignment history file
	/// </summary>
	public void FireBaseComplete(PhysicsResultEventArgs e)
	{
		try
		{
			// Used by derived classes that issue several requests, so each completed request
			// writes its own history entry before being passed to the base completion path with
			// this run's Guid and RequestID.
			System.Threading.Monitor.Enter(m_alignmentRequiredLock);
			WriteAlignmentResultsToFile();
			return;
		}

		catch (Exception ex)
		{
			PhysicsTrace.TraceException("AlignmentHistory access exception AlignmentAlgorithm.FireBaseComplete", ex);
			return;
		}
		finally
		{
			System.Threading.Monitor.Exit(m_alignmentRequiredLock);
			base.FireBaseComplete(m_Inputs.Guid, e, m_Inputs.RequestID);
		}

	}


	/// <summary>
	/// Abort the algorithm.  Destroy this algorithms parameter object and let the server handle the abort.
	/// </summary>
	public override void Abort(IPhysicsParameters parameters)
	{
		try
		{
			// Any exception from the server-side abort is discarded so that the abort notification
			// below still goes out.
			m_server.AbortParameter(parameters);
		}
		catch (Exception)
		{
		}
		finally
		{
			// A null parameter object skips FireAbort; only a real request gets an abort
			// notification.
			if (null != parameters) 	// client side
			{
				FireAbort(parameters);
			}
		}
	}

	#endregion

	#region Alignment Interface
	
	// Name of the alignment group for this algorithm
	public virtual string AlignmentGroup()
	{
		// The group comes from an AlignmentGroupAttribute on the concrete type; without one the
		// fallback string is returned, which never equals "Corrections".
		AlignmentGroupAttribute atrib = (AlignmentGroupAttribute)AlignmentGroupAttribute.GetCustomAttribute(this.GetType(), typeof(AlignmentGroupAttribute));
		if(atrib != null)
		{
			return atrib.Group;
		}

		return "Unkown";
	}
	
	// Name of the alignment for this algorithm
	public virtual string AlignmentName()
	{
		AlignmentNameAttribute atrib = (AlignmentNameAttribute)AlignmentNameAttribute.GetCustomAttribute(this.GetType(), typeof(AlignmentNameAttribute));
		if(atrib != null)
		{
			// An attribute holding several names picks one by AlignmentNameInstance, so one class
			// can appear under different names depending on m_AlignmentType.
			if(atrib.NumNames == 1)
			{
				return atrib.Name;
			}
			else
			{
				return atrib.GetNameAttribute(AlignmentNameInstance).Name;
			}
		}
	
		return "Unknown";
	}

	public int AlignmentNameInstance
	{
		get
		{
			AlignmentNameAttribute atrib = (AlignmentNameAttribute)AlignmentNameAttribute.GetCustomAttribute(this.GetType(), typeof(AlignmentNameAttribute));
			if (null != atrib)
			{
				// Maps the current m_AlignmentType to a position in the attribute's name list; -1
				// is returned only when the type has no name attribute.
				return atrib.GetNameInstance(m_AlignmentType);
			}

			return -1;
		}
	}

	/// <summary>
	/// This function determines if an alignment is required
	/// so that the signal path is the cleanest it can be.
	/// </summary>
	/// <returns>whether alignment is required</returns>
	public virtual bool AlignmentRequired(ITimeTemperatureStamp ttStamp)
	{
		bool alignmentAlgoNeeded = false;
		// Takes the shared read side of the static reader/writer lock, waiting without a timeout;
		// several checks can run at once but none while a writer holds it.
		PhysicsAlgorithm.sm_AlignmentRequiredAccessLock.TryEnterReadLock(-1);
		try
		{
			alignmentAlgoNeeded = CheckAlignmentRequirements(ttStamp);
		}
		finally
		{
			PhysicsAlgorithm.sm_AlignmentRequiredAccessLock.ExitReadLock();
		}

		return alignmentAlgoNeeded;
	}

	/// <summary>
	/// This function determines if an alignment is required
	/// so that the signal path is the cleanest it can be.
	/// </summary>
	/// <returns>whether alignment is required</returns>
	public virtual bool CheckAlignmentRequirements(ITimeTemperatureStamp ttStamp)
	{
		bool alignmentRequired = false;

		// With hardware alignment off this returns false without touching the required state or
		// the history file.
		if (this.m_AlignHardware)
		{
			if (m_turnOffAutoAlignment)
			{
				return false;
			}

			System.Threading.Monitor.Enter(m_alignmentRequiredLock);
			try
			{
				double quadRadiusInDegC = 0.0;
				double tempDeltaInDegC = 0.0;

				// Update the time/temp of last alignment in case an alignment just occured
				RefreshDateTimeAndTempOfLastAlignment();

				TimeSpan deltaTime = ttStamp.Time - this.DateTimeOfLastAlignment;
				if (m_AlignmentThermometerIndex < ttStamp.Temperature.Length)
				{
					// The absolute difference is used, so cooling and warming count alike.
					tempDeltaInDegC = Math.Abs(ttStamp.Temperature[m_AlignmentThermometerIndex] - this.TempOfLastAlignmentInDegC);
				}

				switch (m_RealignmentTempIntervalMethod)
				{
					case ExpirationMethod.ClassicExpiration:
						// Classic expiration adds the square root of elapsed hours to the
						// temperature change, e.g. 4 h gives 2, plus 1.5 degC gives 3.5, which
						// exceeds an interval of 3 and makes alignment required.
						quadRadiusInDegC = Math.Sqrt(deltaTime.TotalHours);

						if (tempDeltaInDegC + quadRadiusInDegC > this.RealignmentTempIntervalInDegC)
						{
							alignmentRequired = true;
						}						
						break;
					case ExpirationMethod.ImprovedExpiration:
						// Improved expiration triggers on either condition alone: elapsed time
						// past the time interval, or temperature change past the temperature
						// interval.
						if (deltaTime > this.RealignmentTimeIntervalInHours)
						{
							alignmentRequired = true;
						}

						// Comparing squares compares magnitudes, e.g. a delta of 3.2 gives 10.24
						// against 9 for an interval of 3, so alignment is required.
						if (tempDeltaInDegC*tempDeltaInDegC > this.RealignmentTempIntervalInDegC*this.RealignmentTempIntervalInDegC)
						{
							alignmentRequired = true;
						}

						break;
					case ExpirationMethod.ExpirationTemperatureOnly:
						// Same magnitude test as above with no time condition; this method never
						// expires on elapsed time.
						if (tempDeltaInDegC*tempDeltaInDegC > this.RealignmentTempIntervalInDegC*this.RealignmentTempIntervalInDegC)
						{
							alignmentRequired = true;
						}

						break;
				}
			
				if (m_ForceAutoAlignment)
				{
					alignmentRequired = true;
				}

				bool alignmentStateChanged = false;
				// Only a change into the required state is logged, so repeated checks while
				// already required do not add history entries.
				if (alignmentRequired && (AlignmentRequiredState != alignmentRequired))
				{
					alignmentStateChanged = true;
				}
				// The result is written back on every check, so a check that finds nothing due
				// also clears a previously set required state.
				AlignmentRequiredState = alignmentRequired;

				if (alignmentStateChanged)
				{
					// The entry records hours to four decimals, the temperature change and the
					// temperature interval, e.g. "Time elapsed: 2.5000 hours; Temp delta: 1.2
					// degC; TimeTemp interval: 3".
					StringBuilder info = new StringBuilder();
					info.Append("Time elapsed: ");
					info.Append(deltaTime.TotalHours.ToString("f4"));
					info.Append(" hours; Temp delta: ");
					info.Append(tempDeltaInDegC.ToString());
					info.Append(" degC; ");
					info.Append("TimeTemp interval: ");
					info.Append(RealignmentTempIntervalInDegC.ToString());

					WriteAlignmentRequiredToFile(info.ToString());
				}

			}
			catch (Exception e)
			{
				// Exceptions are traced and swallowed, and whatever was decided before the failure
				// is returned.
				PhysicsTrace.TraceException("AlignmentHistory access exception AlignmentAlgorithm.AlignmentRequired", e);
			}
			finally
			{
				System.Threading.Monitor.Exit(m_alignmentRequiredLock);
			}
		}

		return alignmentRequired;

	}

    public string CoupledAlignments()
    {
        // Null unless a derived class assigns it.
        return m_CoupledAlignments;
    }

	public double FormatDateTimeForCalFiles(DateTime dateTime)
	{
		// Packs a date and time into yyyymmdd.hhmmss form, e.g. 15 March 2010 14:30:45 becomes
		// 20100315 + 0.14 + 0.0030 + 0.000045 = 20100315.143045.
		return (dateTime.Year*10000+dateTime.Month*100+dateTime.Day+dateTime.Hour*0.01+dateTime.Minute*0.0001+dateTime.Second*0.000001);
	}

	public DateTime CalFileEntryToDateTime(double value)
	{
		int year;
		int month;
		int day;
		int hour;
		int minute;
		int second;

		// Zero stands for "no entry" and maps to 1 January 2000 at midnight.
		if ( 0.0 == value ) {
			year = 2000;
			month = 1;
			day = 1;
			hour = 0;
			minute = 0;
			second = 0;
		}
		else {
			// Reverses FormatDateTimeForCalFiles by peeling off each field in turn and truncating,
			// e.g. 20100315.143045 gives year 2010, month 3, day 15, then 14, 30 and 45 from the
			// fractional part.
			year = (int)( value / 10000.0 );
			value -= year*10000.0;
			month = (int)( value / 100.0 );
			value -= month*100.0;

			day = (int)value;
			value -= day;

			hour = (int)( value / 0.01 );
			value -= hour*0.01;

			minute = (int)( value / 0.0001 );
			value -= minute*0.0001;

			second = (int)( value / 0.000001 );
			value -= second*0.000001;
		}

		// check range
		if ( ( year < 2005 ) || ( year > 2100 ) ) {
			// Years outside 2005 to 2100, including the 2000 from a zero entry, all become 2000.
			year = 2000;
		}

		if ( ( month < 1 ) || ( month > 12 ) ) {
			month = 1;
		}

		if ( ( day < 1 ) || ( day > 31 ) ) {
			day = 1;
		}

		if ( ( hour < 0 ) || ( hour > 24 ) ) {
			hour = 0;
		}

		if ( ( minute < 0 ) || ( minute > 60 ) ) {
			minute = 0;
		}

		if ( ( second < 0 ) || ( second > 60 ) ) {
			second = 0;
		}

		// don't throw an exception if the constructor doesn't like the input as integers
		try {
			// Field values that each pass the range checks can still form an invalid date, such as
			// 31 February; the constructor then throws and the fixed fallback date is returned.
			return new DateTime( year, month, day, hour, minute, second );
		}
		catch (Exception) {
			return new DateTime(2000, 01, 01, 12, 01, 0);
		}
	}

	public void ForceAutoAlignment()
	{
		// Only sets a flag; the next CheckAlignmentRequirements reports required, and RunEnd
		// clears the flag after an error-free run.
		m_ForceAutoAlignment = true;
	}

	#endregion

	#region Refreshed and virtual property methods and accessor (c# get/set)

	protected virtual void UpdateDateTimeAndTempOfLastAlignment()
	{
		System.Threading.Monitor.Enter(m_alignmentRequiredLock);
		try 
		{
			// Only the time is refreshed here; the temperature array of the stamp is left as it
			// was.
			DateTimeAndTempOfLastAlignment.Time = DateTime.Now;
		}
		catch (Exception e)
		{
			PhysicsTrace.TraceException("AlignmentHistory access exception AlignmentAlgorithm::UpdateDateTimeAndTempOfLastAlignment", e);	
		}
		finally
		{
			System.Threading.Monitor.Exit(m_alignmentRequiredLock);
		}
	}

	protected virtual void RefreshDateTimeAndTempOfLastAlignment()
	{
	}

	protected virtual PhysicsAlgorithm ServerAlgorithm
	{
		get
		{
			PhysicsAlgorithm algorithm = null;

			try
			{
				// Asks the builder for the algorithm of the current alignment type; any exception,
				// including a builder or result of the wrong type, leaves algorithm null.
				algorithm = (AlignmentAlgorithm)((AlignmentAlgorithmBuilder)m_myBuilder).ConstructAlgorithm(m_server, m_AlignmentType);
			}
			catch(Exception)
			{}

			if (null == algorithm)
			{
				// Falling back to this instance keeps the required-state property usable when no
				// server-side algorithm can be built.
				algorithm = this;
			}

			return algorithm;
		}
	}

	protected virtual AlignmentAlgorithm ServerAlignmentAlgorithm
	{
		get
		{ 
			// Null if an override of ServerAlgorithm returns something that is not an
			// AlignmentAlgorithm.
			return ServerAlgorithm as AlignmentAlgorithm;
		}
	}

	protected virtual TimeTemperatureStamp DateTimeAndTempOfLastAlignment
	{
		get
		{
			return m_DateTimeAndTempOfLastAlignment;
		}
		set
		{
			m_DateTimeAndTempOfLastAlignment = value;
		}
	}

	// between the client side alignment and the server side alignment
	protected object AlignmentRequiredLock
	{
		// Exposes the same lock object as m_alignmentRequiredLock so derived classes can
		// synchronize with the stamp and history-file accesses here.
		get { return m_alignmentRequiredLock; }
	}

	/// <summary>
	/// Each table maps a handler delegate to the Guid it registered with; created lazily on first
	/// add.
	/// </summary>
	private System.Collections.Hashtable m_BeginEventsHashtable;
	private System.Collections.Hashtable m_EndEventsHashtable;
	private System.Collections.Hashtable m_CompleteEventsHashtable;

	#endregion

	protected double AverageTemperatureReadings(double[] arg)
	{
		// Ignores its argument and returns 0.0.
		return 0.0;
	}
	
	/// <summary>
	/// Verifies that a request did complete normally and that abort was explicitly not requested.
	/// </summary>
	protected bool CheckErrorsInRequestOutput(Agilent.Physics.PhysicsResultEventArgs requestOutput)
	{
		bool completeData = true;
		bool summarizeErrors = false;
		// An empty result list returns true; the scan stops at the first error found, so only one
		// failure is reported per request.
		for (int j = 0; j < requestOutput.ResultInformation.Length; j++)
		{
			if (summarizeErrors)
			{
				//Helps to prevent Reports for each substep
				break;						
			}
							
			if (requestOutput.ResultInformation[j].Severity == Agilent.Physics.InformationType.ErrorInformation)
			{
				// The "Abort" substring test also covers the two exact matches, so any optional
				// text containing it is reported as an aborted acquisition.
				if (requestOutput.ResultInformation[j].OptionalText.Equals("Aborted") || 
					requestOutput.ResultInformation[j].OptionalText.Equals("Sweep request Aborted") ||
					requestOutput.ResultInformation[j].OptionalText.IndexOf("Abort") != -1) 
				{
					m_errorInAlignmentAlgorithm = true;
					summarizeErrors = true;
					insertError(ReportEnumType.Failed,
						this.GetType().ToString() + ": Alignment Acquisition Aborted - " + requestOutput.ResultInformation[j].Text);

				}
				else
				{
					m_errorInAlignmentAlgorithm = true;
					summarizeErrors = true;
					bool overloadDetected = false;

					// Only use the preselector checking for input power if alignment algorithm set "CheckInputPower" to TRUE
					if (m_checkInputPower)
					{
						// An overload counts only when input-power checking is on; it sets the
						// overload flag and suppresses the data-error report but still marks the
						// request incomplete.
						if (requestOutput.ResultInformation[j].Text.Equals("Overload") || 
							requestOutput.ResultInformation[j].OptionalText.Equals("Overload") || 
							requestOutput.ResultInformation[j].OptionalText.IndexOf("Overload") != -1)
						{
							m_checkInputPowerOverload = true;
							overloadDetected = true;
						}	
						
					}
					
					if (!overloadDetected)
					{
               insertError(ReportEnumType.Failed,
                        this.GetType().ToString() + ": Measurement Data Error - " + requestOutput.ResultInformation[j].Text + requestOutput.ResultInformation[j].OptionalText);
					}

				}
				completeData = false;
			}
			else
			{
				// Non-error entries are still scanned; a text containing "Timeout" is treated as a
				// failed acquisition.
				if (requestOutput.ResultInformation[j].Text.IndexOf("Timeout") != -1) 
				{
					m_errorInAlignmentAlgorithm = true;
					summarizeErrors = true;
					insertError(ReportEnumType.Failed, 
						this.GetType().ToString() +": Measurement Data Error - " + "Acquisition Timeout");
					completeData = false;
				}
			}
		}
		// False whenever an error or timeout entry was found; m_errorInAlignmentAlgorithm is set
		// in the same cases.
		return completeData;
	}

	/// <summary>
	/// Verify a measured value is between a symmetrical pair of min and max limits
	/// for instance, -Limit and +Limit.
	/// </summary>
	protected bool CheckLimits(int limitTestIndex, double measured, double minMaxLimit)
	{
		// Expands one limit into a symmetric range, e.g. 0.5 checks -0.5 to 0.5.
		return CheckLimits(limitTestIndex, measured, -minMaxLimit, minMaxLimit);
	}

	/// <summary>
	/// Verify a measured value is between a min and max limit.
	/// </summary>
	protected bool CheckLimits(int limitTestIndex, double measured, double minLimit, double maxLimit)
	{
		bool withinLimits = true;

		ReportEnumType testResult = ReportEnumType.Calibrated;
		string resultString = ": PASSED, ";
		// Bounds are inclusive; a value equal to either limit passes.
		if (measured < minLimit || measured > maxLimit)
		{
			withinLimits = false;
			resultString = ": FAILED, ";
			testResult = ReportEnumType.Failed;
			m_errorInAlignmentAlgorithm = true;
		}

		// The index is appended directly after the alignment name with no separator, then ":
		// PASSED, " or ": FAILED, " and the three values to five decimals.
		StringBuilder message = new StringBuilder(this.AlignmentName());
		message.Append(limitTestIndex.ToString());
		message.Append(resultString);
		message.AppendFormat("Measured = {0}, Min = {1}, Max = {2}",
			measured.ToString("F5"),minLimit.ToString("F5"), maxLimit.ToString("F5"));

		// Passes are reported too, as Calibrated entries, so every check leaves a record.
		insertError(testResult, message.ToString());

		return withinLimits;
	}

	protected bool CheckLimits(string testString, double measured, double minLimit, double maxLimit)
	{
		bool withinLimits = true;

		ReportEnumType testResult = ReportEnumType.Calibrated;
		string resultString = ": PASSED, ";
		if (measured < minLimit || measured > maxLimit)
		{
			withinLimits = false;
			resultString = ": FAILED, ";
			testResult = ReportEnumType.Failed;
			m_errorInAlignmentAlgorithm = true;
		}

		StringBuilder message = new StringBuilder(this.AlignmentName());
		// Same as the index overload, but with a caller-supplied label after the alignment name.
		message.Append(testString);
		message.Append(resultString);
		message.AppendFormat("Measured = {0}, Min = {1}, Max = {2}",
			measured.ToString("F5"),minLimit.ToString("F5"), maxLimit.ToString("F5"));

		insertError(testResult, message.ToString());

		return withinLimits;
	}

	/// <summary>
	/// Verify a measured value is between a symmetrical pair of min and max limits
	/// for instance, -Limit and +Limit.
	/// </summary>
	protected bool CheckLimits(int limitTestIndex, int measured, int minMaxLimit)
	{
		// Integer form of the symmetric check.
		return CheckLimits(limitTestIndex, measured, -minMaxLimit, minMaxLimit);
	}

	/// <summary>
	/// Verify a measured value is between a min and max limit.
	/// </summary>
    protected bool CheckLimits(int limitTestIndex, int measured, int minLimit, int maxLimit)
	{
		bool withinLimits = true;

		ReportEnumType testResult = ReportEnumType.Calibrated;
		string resultString = ": PASSED, ";
		// Inclusive bounds, as in the double overloads; values are printed with no decimals.
		if (measured < minLimit || measured > maxLimit)
		{
			withinLimits = false;
			resultString = ": FAILED, ";
			testResult = ReportEnumType.Failed;
			m_errorInAlignmentAlgorithm = true;
		}

		StringBuilder message = new StringBuilder(this.AlignmentName());
		message.Append(limitTestIndex.ToString());
		message.Append(resultString);
		message.AppendFormat("Measured = {0}, Min = {1}, Max = {2}",
			measured.ToString("F0"),minLimit.ToString("F0"), maxLimit.ToString("F0"));

		insertError(testResult, message.ToString());

		return withinLimits;
	}

	/// <summary>
	/// Publish results to the front end infrastructure.
	/// </summary>
	protected void PublishAlignmentInfo(string message, int index, bool error)
	{
		// Reported as Calibrated unless error is true, which also marks the run as failed.
		ReportEnumType alignResult = ReportEnumType.Calibrated;
		if (error)
		{
			alignResult = ReportEnumType.Failed;
			m_errorInAlignmentAlgorithm = true;
		}

		StringBuilder errorR = new StringBuilder(this.AlignmentName());
		errorR.Append(index.ToString());
		errorR.Append(": ");
		errorR.Append(message);
		insertError(alignResult, errorR.ToString());
	}
	
	protected void PublishAlignmentInfo(string message) 
	{
		// Always reported as Calibrated and never marks the run as failed.
		ReportEnumType alignResult = ReportEnumType.Calibrated;

		StringBuilder errorR = new StringBuilder(this.AlignmentName());
		errorR.Append(": ");
		errorR.Append(message);
		insertError(alignResult, errorR.ToString());
	}

    /// <summary>
    /// Write Alignment results to file.
    /// </summary>
    protected void WriteAlignmentResultsToFile()
    {
		// Runs only when hardware alignment is enabled, and never for CurrentSystemTemperature or
		// anything in the "Corrections" group.
		if ( ( m_AlignHardware == true ) && 
			 ( AlignmentName().CompareTo( "CurrentSystemTemperature" ) != 0 ) &&
			 ( AlignmentGroup().CompareTo( "Corrections" ) != 0 ) )
		{
            
			StreamWriter alignHistory = null;

			try
			{

				StringBuilder errors = new StringBuilder();
				bool failed = false;
				// Every non-null entry held by the error builder is copied into the history entry,
				// not only failures.
				for (int i = 0; i < HadsErrorBuilder.Instance.PhysicsInformation.Length; i++)
				{
					PhysicsInformation info = HadsErrorBuilder.Instance.PhysicsInformation[i];

					if (info != null)
					{
						// Since && binds tighter than ||, this is any error, or a warning whose
						// text contains "input interference"; other warnings are listed but do not
						// fail the entry.
						if (info.Severity == InformationType.ErrorInformation ||
							info.Severity == InformationType.WarningInformation && 
							info.Text.IndexOf("input interference") != -1)
						{
							failed = true;
						}

						errors.Append("  - ");
						errors.Append(info.Text);
						errors.Append(" - ");
						errors.Append(info.OptionalText);
						errors.Append(Environment.NewLine);
					}
				}

					StringBuilder entryString = new StringBuilder();
					entryString.Append(this.AlignmentName());

					// Abort takes precedence: an aborted run is logged as ABORTED even if errors
					// were collected.
					if (m_currentAbortHandler.abortRequested())
						entryString.Append(": ABORTED");
					else if ( failed == true )
						entryString.Append(": FAILED");
					else
						entryString.Append(": PASSED");
					entryString.Append(Environment.NewLine);

					if (errors != null && errors.Length > 0)
					{
						entryString.Append(errors.ToString());
					}

                // The blank lines and end-time footer close a sequence, written on its last step
                // or for a single request with TotalCount 0.
                if (m_Inputs.TotalCount == 0 || m_Inputs.CurrentIndex == (m_Inputs.TotalCount - 1))
					{
						entryString.Append(Environment.NewLine);


						entryString.Append(Environment.NewLine);
						entryString.Append("End Time -> ");
						entryString.Append(DateTime.Now.ToString());
						entryString.Append(Environment.NewLine);
						entryString.Append(Environment.NewLine);
					}
					// Exceptions from opening or writing are not caught here; the finally only
					// closes the writer, and the callers trace the exception.
					alignHistory = OpenAlignHistoryFile();
					if (alignHistory != null && entryString != null && entryString.Length > 0)
					{
						alignHistory.Write(entryString.ToString());
						alignHistory.Flush();
					}
			}
			finally
			{
				if (alignHistory != null)
				{
					alignHistory.Close();
				}
			}
		}
    }
	protected StreamWriter OpenAlignHistoryFile()
	{
		//recreate the log if it does not exist, or if it is too big at the start of an alignment sequence
		StreamWriter alignHistory = null;
		// Returns null for a null or empty file name, and the callers then write nothing.
		if (m_alignHistoryFilename != null && !m_alignHistoryFilename.Equals(""))
		{
			bool overwriteAlignHistory = false;
			if (!File.Exists(m_alignHistoryFilename))
			{
				overwriteAlignHistory = true;
			}
			else
			{
				// An existing file is recreated only at the start of a sequence (CurrentIndex 0 or
				// 1) and only when larger than the size limit; otherwise entries are appended.
				overwriteAlignHistory = (m_Inputs != null && m_Inputs.TotalCount >= 1 && m_Inputs.CurrentIndex <= 1);

				FileInfo alignHistoryFile = new FileInfo(m_alignHistoryFilename);
				overwriteAlignHistory &= (alignHistoryFile != null && alignHistoryFile.Length > m_alignmentHistoryLimitInBytes);
			}

			if (overwriteAlignHistory)
			{
				// CreateText truncates the file, dropping earlier history.
				alignHistory = File.CreateText(m_alignHistoryFilename);
			}
			else
			{
				alignHistory = File.AppendText(m_alignHistoryFilename);
			}
		}

		return alignHistory;
	}


	protected void WriteAlignmentRequiredToFile(string info)
	{
		if (m_AlignHardware)
		{
			StreamWriter alignHistory = null;

			StringBuilder entryString = new StringBuilder();
			
			try
			{
				// Output Alignment Required to log file
				entryString.Append(Environment.NewLine);

				// The entry is labelled ALL or EXTENDED according to IsAlignAllNow, followed by
				// the alignment name and the current local time.
				if (IsAlignAllNow())
				{
					entryString.Append("ALL (" + AlignmentName() + ")");
				}
				else
				{
					entryString.Append("EXTENDED (" + AlignmentName() + ")");
				}

				entryString.Append(" REQUIRED [");
				entryString.Append(DateTime.Now.ToString());
				entryString.Append("]: ");
				// A null info string leaves only the header line.
				if (info != null)
				{
					entryString.Append(Environment.NewLine);
					entryString.Append("  ");
					entryString.Append(info);
				}
				entryString.Append(Environment.NewLine);
	
				// Called from CheckAlignmentRequirements while it holds m_alignmentRequiredLock,
				// so it does not take the lock itself.
				alignHistory = OpenAlignHistoryFile();
				if (alignHistory != null && entryString != null && entryString.Length > 0)
				{
					alignHistory.Write(entryString.ToString());
					alignHistory.Flush();
				}
			}
			finally
			{
				if (alignHistory != null)
				{
					alignHistory.Close();
				}
			}
		}
	}	

	protected void DebugTimeDeltaPrintOut(DateTime start, DateTime stop, string message)
	{
		TimeSpan totalTime = stop - start;
		// Adds up the components into whole milliseconds, e.g. 1 minute 2.5 seconds gives 62500.
		double totalMillis = totalTime.Days * 24.0 * 60 * 60 * 1000;
		totalMillis += totalTime.Hours * 60 * 60 * 1000;
		totalMillis += totalTime.Minutes * 60 * 1000;
		totalMillis += totalTime.Seconds * 1000;
		totalMillis += totalTime.Milliseconds;

		// Traced at Critical level so it shows up whatever trace filter is set.
		PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, message);
		PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, totalMillis.ToString());
	}

	#region AlignmentAlgorithm Utilities

	//************************************************
	//COMPUTES QUADRATIC COEEFICIENTS FROM THREE DATA POINTS
	//************************************************
    protected void ComputeQuadraticCoefficients(double [] dependentY, double [] independentX, double [] coeff)
	{
		// Fits y = coeff[0]*x^2 + coeff[1]*x + coeff[2] through three points; all three arrays
		// need at least three elements and coeff receives the result.
		if (independentX[0] == independentX[1])
		{	
			// With repeated x values no parabola exists, so the quadratic term is set to zero and
			// a line is fitted through the average y of the repeated points and the remaining
			// point.
			coeff[0] = 0;
			if (independentX[1] == independentX[2])
			{
				coeff[1] = 0;
				// When all three x values are equal, the result is a constant equal to the mean of
				// the three y values.
				coeff[2] = (dependentY[0] + dependentY[1] + dependentY[2]) / 3;
			}
			else
			{
				double avePower = ((dependentY[0] + dependentY[1]) / 2);
				coeff[1] = (dependentY[2] - avePower) / (independentX[2] - independentX[0]);
				coeff[2] = dependentY[2] - coeff[1] * independentX[2];

			}
		}
		else 
		{
			if (independentX[0] == independentX[2])
			{
				coeff[0] = 0;
				if (independentX[1] == independentX[2])
				{
					coeff[1] = 0;
					coeff[2] = (dependentY[0] + dependentY[1] + dependentY[2]) / 3;
				}

				else
				{
					double avePower = ((dependentY[0] + dependentY[2]) / 2);
					coeff[1] = (dependentY[1] - avePower) / (independentX[1] - independentX[0]);
					coeff[2] = dependentY[1] - coeff[1] * independentX[1];
				}
			}
			else
			{
				if (independentX[1] == independentX[2])
				{
					coeff[0] = 0;
					if (independentX[0] == independentX[1])
					{
						coeff[1] = 0;
						coeff[2] = (dependentY[0] + dependentY[1] + dependentY[2]) / 3;
					}
					else
					{
						double avePower = ((dependentY[1] + dependentY[2]) / 2);
						coeff[1] = (dependentY[0] - avePower) / (independentX[0] - independentX[1]);
						coeff[2] = dependentY[0] - coeff[1] * independentX[0];
					}
				}
				else
				{
					// General case: for x = {0, 1, 2} and y = {1, 2, 5} this gives coeff[0] = 2/2
					// = 1, coeff[1] = 3 - 3 = 0 and coeff[2] = 1, i.e. y = x^2 + 1.
					coeff[0] = (dependentY[0] - dependentY[1] - (dependentY[1] - dependentY[2]) * (independentX[0] - independentX[1]) /(independentX[1] - independentX[2])) /(independentX[0] * independentX[0] - independentX[1] * independentX[1] - (independentX[0] - independentX[1]) * (independentX[1] * independentX[1] - independentX[2] * independentX[2]) /(independentX[1] - independentX[2]));
					coeff[1] = (dependentY[1] - dependentY[2]) / (independentX[1] - independentX[2]) - coeff[0] * (independentX[1] * independentX[1] - independentX[2] * independentX[2]) /(independentX[1] - independentX[2]);
					coeff[2] = dependentY[0] - coeff[0] * independentX[0] * independentX[0] - coeff[1] * independentX[0];
				}
			}
		}
		
	}

    #endregion

    #region IAlignmentEventsAlgorithm Members

    /// <summary>
    /// Summary description for Subsystem Control Events.
    /// </summary>

    public void AddBeginEventHandler(EventHandler handler, Guid guid)
    {
        // The monitor on this guards all three handler tables, and the callbacks use lock(this) on
        // the same monitor.
        Monitor.Enter(this);
        if (m_BeginEventsHashtable == null)
        {
            m_BeginEventsHashtable = new Hashtable();
        }
        // Adding a handler that is already registered is ignored, and its original Guid is kept.
        if (!m_BeginEventsHashtable.ContainsKey(handler))
        {
            m_BeginEventsHashtable.Add(handler, guid);
            // Only traced; the handler is still added beyond 200.
            if (m_BeginEventsHashtable.Count > 200)
            {
                PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "AlignmentAlgorithm.AddBeginEventHandler() - Number of event handlers > 200, memory problems possible");
            }
        }

        Monitor.Exit(this);
    }

    public void RemoveBeginEventHandler(EventHandler handler, Guid guid)
    {
        Monitor.Enter(this);
        if (m_BeginEventsHashtable != null)
        {
            // Removal is by delegate alone; the Guid argument is not used.
            m_BeginEventsHashtable.Remove(handler);
        }
        Monitor.Exit(this);
    }

    public void FireBegin(object sender, EventArgs args)
    {
        if (m_BeginEventsHashtable == null)
        {
            return;
        }
        Monitor.Enter(this);
        // Keys are copied into a separate list so a failing handler can be removed from the table
        // without breaking the enumeration.
        System.Collections.IEnumerator iterator = m_BeginEventsHashtable.Keys.GetEnumerator();
        ArrayList eventsToRemove = new ArrayList();
        while (iterator.MoveNext())
        {
            eventsToRemove.Add(iterator.Current);
        }
        iterator = eventsToRemove.GetEnumerator();
        while (iterator.MoveNext())
        {
            EventHandler handler = null;
            try
            {
                handler = (EventHandler)iterator.Current;
                Guid guid = (Guid)m_BeginEventsHashtable[handler];
                // With filter level Any, every handler is notified; otherwise only handlers
                // registered with the current request's Guid are.
                if ((base.EventFilterLevel == EventFilterLevel.Any) || (guid == m_Inputs.Guid))
                {
                    // Handlers behind a remoting proxy are invoked asynchronously so a slow or
                    // dead client does not stall the alignment; local handlers run synchronously
                    // on this thread.
                    if (RemotingServices.IsTransparentProxy(handler.Target))
                    {
                        handler.BeginInvoke(this, args, new AsyncCallback(BeginCallback), null);
                    }
                    else
                    {
                        handler(this, args);
                    }
                }
            }
            catch (Exception e)
            {
                PhysicsTrace.TraceException("AlignmentAlgorithm.FireBegin()", e);
                // A handler is removed only when it could not be read or the call failed with a
                // socket error; other exceptions leave it registered.
                if ((null == handler) || (e is System.Net.Sockets.SocketException))
                {
                    PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "AlignmentAlgorithm.FireBegin() - Client disconnected, removing from hashtable");
                    m_BeginEventsHashtable.Remove(handler);
                }
            }
        }
        Monitor.Exit(this);
    }

    public void BeginCallback(IAsyncResult result)
    {
        EventHandler handler = null;
        try
        {
            AsyncResult asyncResult = (AsyncResult)result;
            handler = (EventHandler)asyncResult.AsyncDelegate;
            // EndInvoke rethrows any exception from the remote handler, so a disconnected client
            // is found and removed here.
            handler.EndInvoke(asyncResult);
        }
        catch (Exception e)
        {
            PhysicsTrace.TraceException("AlignmentAlgorithm.BeginCallback()", e);
            if ((null == handler) || (e is System.Net.Sockets.SocketException))
            {
                PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "AlignmentAlgorithm.BeginCallback() - Client disconnected, removing from hashtable");
                lock (this) m_BeginEventsHashtable.Remove(handler);
            }
        }
    }

    public void AddEndEventHandler(EventHandler handler, Guid guid)
    {
        Monitor.Enter(this);
        if (m_EndEventsHashtable == null)
        {
            m_EndEventsHashtable = new Hashtable();
        }
        if (!m_EndEventsHashtable.ContainsKey(handler))
        {
            // Same registration rules as the begin table: duplicates ignored, a warning traced
            // above 200.
            m_EndEventsHashtable.Add(handler, guid);
            if (m_EndEventsHashtable.Count > 200)
            {
                PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "AlignmentAlgorithm.AddEndEventHandler() - Number of event handlers > 200, memory problems possible");
            }
        }
        Monitor.Exit(this);
    }

    public void RemoveEndEventHandler(EventHandler handler, Guid guid)
    {
        Monitor.Enter(this);
        if (m_EndEventsHashtable != null)
        {
            m_EndEventsHashtable.Remove(handler);
        }
        Monitor.Exit(this);
    }

    public void FireEnd(object sender, EventArgs args)
    {
        if (m_EndEventsHashtable == null)
        {
            return;
        }
        Monitor.Enter(this);
        // Same snapshot, filter, dispatch and removal rules as FireBegin, applied to end handlers.
        System.Collections.IEnumerator iterator = m_EndEventsHashtable.Keys.GetEnumerator();
        ArrayList eventsToRemove = new ArrayList();
        while (iterator.MoveNext())
        {
            eventsToRemove.Add(iterator.Current);
        }
        iterator = eventsToRemove.GetEnumerator();
        while (iterator.MoveNext())
        {
            EventHandler handler = null;
            try
            {
                handler = (EventHandler)iterator.Current;
                Guid guid = (Guid)m_EndEventsHashtable[handler];
                if ((base.EventFilterLevel == EventFilterLevel.Any) || (guid == m_Inputs.Guid))
                {
                    if (RemotingServices.IsTransparentProxy(handler.Target))
                    {
                        handler.BeginInvoke(this, args, new AsyncCallback(EndCallback), null);
                    }
                    else
                    {
                        handler(this, args);
                    }
                }
            }
            catch (Exception e)
            {
                PhysicsTrace.TraceException("AlignmentAlgorithm.FireEnd()", e);
                if ((null == handler) || (e is System.Net.Sockets.SocketException))
                {
                    PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "AlignmentAlgorithm.FireEnd() - Client disconnected, removing from hashtable");
                    m_EndEventsHashtable.Remove(handler);
                }
            }
        }
        Monitor.Exit(this);
    }

    public void EndCallback(IAsyncResult result)
    {
        EventHandler handler = null;
        try
        {
            AsyncResult asyncResult = (AsyncResult)result;
            handler = (EventHandler)asyncResult.AsyncDelegate;
            // Completes an asynchronous end notification; a socket error removes the handler from
            // the end table.
            handler.EndInvoke(asyncResult);
        }
        catch (Exception e)
        {
            PhysicsTrace.TraceException("AlignmentAlgorithm.EndCallback()", e);
            if ((null == handler) || (e is System.Net.Sockets.SocketException))
            {
                PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "AlignmentAlgorithm.EndCallback() - Client disconnected, removing from hashtable");
                lock (this) m_EndEventsHashtable.Remove(handler);
            }
        }
    }

    public void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid)
    {
        Monitor.Enter(this);
        if (m_CompleteEventsHashtable == null)
        {
            m_CompleteEventsHashtable = new Hashtable();
        }
        if (!m_CompleteEventsHashtable.ContainsKey(handler))
        {
            // Same registration rules as the begin table, for completion handlers.
            m_CompleteEventsHashtable.Add(handler, guid);
            if (m_CompleteEventsHashtable.Count > 200)
            {
                PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "AlignmentAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
            }
        }
        Monitor.Exit(this);
    }

    public void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid)
    {
        Monitor.Enter(this);
        if (m_CompleteEventsHashtable != null)
        {
            m_CompleteEventsHashtable.Remove(handler);
        }
        Monitor.Exit(this);
    }

    public void FireComplete(object sender, object args)
    {
        if (m_CompleteEventsHashtable == null)
        {
            return;
        }
        Monitor.Enter(this);
        System.Collections.IEnumerator iterator = m_CompleteEventsHashtable.Keys.GetEnumerator();
        ArrayList eventsToRemove = new ArrayList();
        while (iterator.MoveNext())
        {
            eventsToRemove.Add(iterator.Current);
        }
        iterator = eventsToRemove.GetEnumerator();
        while (iterator.MoveNext())
        {
            CompleteEventHandler handler = null;
            try
            {
                handler = (CompleteEventHandler)iterator.Current;
                Guid guid = (Guid)m_CompleteEventsHashtable[handler];
                // Same Guid filter as the other events; args is the CompleteEventArgs passed from
                // the parameterless FireComplete.
                if ((this.EventFilterLevel == EventFilterLevel.Any) || (guid == m_Inputs.Guid))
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
            catch (Exception e)
            {
                PhysicsTrace.TraceException("AlignmentAlgorithm.FireComplete()", e);
                if ((null == handler) || (e is System.Net.Sockets.SocketException))
                {
                    PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "AlignmentAlgorithm.FireComplete() - Client disconnected, removing from hashtable");
                    m_CompleteEventsHashtable.Remove(handler);
                }
            }
        }
        Monitor.Exit(this);
    }

    public void CompleteCallback(IAsyncResult result)
    {
        CompleteEventHandler handler = null;
        try
        {
            AsyncResult asyncResult = (AsyncResult)result;
            handler = (CompleteEventHandler)asyncResult.AsyncDelegate;
            // Completes an asynchronous completion notification; a socket error removes the
            // handler from the completion table.
            handler.EndInvoke(asyncResult);
        }
        catch (Exception e)
        {
            PhysicsTrace.TraceException("AlignmentAlgorithm.CompleteCallback()", e);
            if ((null == handler) || (e is System.Net.Sockets.SocketException))
            {
                PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "AlignmentAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");
                lock (this) m_CompleteEventsHashtable.Remove(handler);
            }
        }
    }
    #endregion IAlignmentEventsAlgorithm Members
    #region Accessor (read-only inspectors)
	public virtual double TempOfLastAlignmentInDegC
	{
		get
		{
			double tempInDegC = 0.0;
			System.Threading.Monitor.Enter(m_alignmentRequiredLock);
			try
			{
				// Returns 0.0 when the thermometer index is past the stamp's temperature array or
				// when reading the stamp throws.
				if (m_AlignmentThermometerIndex < (DateTimeAndTempOfLastAlignment.Temperature).Length)
				{
					tempInDegC = (DateTimeAndTempOfLastAlignment.Temperature)[m_AlignmentThermometerIndex];
				}
			}
			catch (Exception e)
				{
					PhysicsTrace.TraceException("AlignmentHistory access exception AlignmentAlgorithm.get_TempOfLastAlignmentInDegC", e);
				}
			finally
				{
					System.Threading.Monitor.Exit(m_alignmentRequiredLock);
				}

			return tempInDegC;
		}
		
	}

	public virtual double RealignmentTempIntervalInDegC
	{
		get
		{
			// Read by all three expiration methods as the temperature threshold in degC.
			return m_RealignmentTempIntervalInDegC;
		}
	}

	public virtual TimeSpan RealignmentTimeIntervalInHours
	{
		get
		{
			return m_RealignmentTimeIntervalInHours;
		}
	}

	public virtual DateTime DateTimeOfLastAlignment
	{
		get
		{
			// Stays DateTime.MinValue if reading the stamp throws, so the elapsed time since the
			// last alignment becomes very large.
			DateTime dateTime = DateTime.MinValue;
			System.Threading.Monitor.Enter(m_alignmentRequiredLock);
			try
			{
				dateTime = DateTimeAndTempOfLastAlignment.Time;
			}
			catch (Exception e)
			{
				PhysicsTrace.TraceException("AlignmentHistory access exception AlignmentAlgorithm.get_DateTimeOfLastAlignment", e);
			}
			finally
			{
				System.Threading.Monitor.Exit(m_alignmentRequiredLock);
			}

			return dateTime;
		}
	}

	#endregion Accessor (read-only inspectors)
}
}
