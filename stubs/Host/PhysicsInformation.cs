// Stand-in for the PhysicsServer host's result-information types: PhysicsInformation, InformationType,
// ReportEnumType, EventFilterLevel and ConstructionSpecifier.
using System;

namespace Agilent.Physics
{
    public enum InformationType
    {
        ErrorInformation,
        Error = ErrorInformation,
        WarningInformation
    }

    /// <summary>One entry of a result's information: the report type as Text, the message as OptionalText.</summary>
    [Serializable]
    public class PhysicsInformation
    {
        public PhysicsInformation(ReportEnumType reportType, InformationType severity, string optionalText)
        {
            ReportType = reportType;
            Severity = severity;
            Text = reportType.ToString();
            OptionalText = optionalText ?? "";
        }

        public ReportEnumType ReportType { get; private set; }
        public InformationType Severity { get; private set; }
        public string Text { get; private set; }
        public string OptionalText { get; private set; }

        public override string ToString()
        {
            return Text + " - " + OptionalText;
        }
    }

    /// <summary>
    /// Which clients receive an algorithm's events. Every "no filter" name of the versions that use it
    /// is the same value: all registered clients.
    /// </summary>
    public enum EventFilterLevel
    {
        None = 0,
        NONE = None,
        none = None,
        All = None,
        AllClients = None,
        Any = None,
        FILTER_LEVEL_ALL = None,
        GameLevel = None,
        HostLevel = None,
        Low = None,
        Unfiltered = None,
        anyRequest = None,
        getAll = None
    }

    /// <summary>PCI address of a module handed to the 7-argument Construct.</summary>
    public class ConstructionSpecifier
    {
        public int PciBus { get; set; }
        public int PciDevice { get; set; }
    }

    public enum ReportEnumType
    {
        AmpCharacterize,
        CONSTRUCT_NOT_OPEN,
        CONSTRUCT_PIM_CREATE_FAIL,
        Calibrated,
        Critical,
        DONOTRETHROW,
        Error,
        ExecutionError,
        FAIL,
        Failed,
        FatalError,
        FpgaError,
        FpgaVersionMismatch,
        Hal,
        HardwareFault,
        HardwareUnavailable,
        InvalidParameter,
        LogicalErrorReport,
        MSG_TYPE_ABORTED,
        MSG_TYPE_ERROR,
        MSG_TYPE_EXCEPTION_CAUGHT,
        MSG_TYPE_WARNING,
        MeasSetupErrorReportType,
        MeasurementBadArgumentError,
        MeasurementImplementationError,
        MeasurementParameterUnsetError,
        MeasurementResourceError,
        MissingOFCalDataFromEE,
        OperationAborted,
        PASS,
        ParameterMissing,
        REPORT_ERROR,
        REPORT_EXCEPTION,
        REPORT_MAJOR_ERROR,
        ReportCriticalError,
        ResourceError,
        ResourceLocked,
        ResourceOwnershipErrorType,
        ResourcesNotAvailable,
        Runtime,
        SoftwareBug,
        SpecificationsNotMet,
        TObservation,
        TRACE_ERR_CRITICAL,
        TRACE_ERR_WARNING,
        UnbufferedErrorReportType,
        UnhandledExceptionReportType,
        WarningError,
        cLogAsCritical,
        physicsException
    }
}
