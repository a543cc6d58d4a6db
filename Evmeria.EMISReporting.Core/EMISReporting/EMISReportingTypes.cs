/*
 * Data shapes for the EMIS reporting calls. AccessDetails is the only type with content: six
 * string properties describing how to reach and sign in to a system. Every other class here is
 * declared with no members, so each one names a request or response without carrying data. The
 * request and response types come in pairs, one pair per operation name.
 */
namespace Evmeria.EMISReporting.Core.EMISReporting
{
    /// <summary>
    /// Its property names line up with the five arguments of IEMPACC_Call.SetValues (database, IP,
    /// password, product ID, user ID), with SystemName added. All properties are settable and start
    /// as null.
    /// </summary>
    public class AccessDetails
    {
        public string Database { get; set; }
        public string IP { get; set; }
        public string Password { get; set; }
        public string ProductID { get; set; }
        public string SystemName { get; set; }
        public string UserID { get; set; }
    }

    /// <summary>
    /// Empty, like every request and response class below; an instance of any of them holds no
    /// state.
    /// </summary>
    public class KeyValuePairOfObjectObject { }
    public class SerializableException { }

    /// <summary>
    /// Each Request/Response pair names one operation, covering logging, heartbeats, run
    /// scheduling, timeouts, vacuuming and site setup.
    /// </summary>
    public class LogErrorRequest { }
    public class LogErrorResponse { }
    public class LogInfoRequest { }
    public class LogInfoResponse { }
    public class LogHeartbeatRequest { }
    public class LogHeartbeatResponse { }
    public class SuccessLogHeartbeatRequest { }
    public class SuccessLogHeartbeatResponse { }
    public class GetAccessDetailsRequest { }
    public class GetAccessDetailsResponse { }
    public class GetAccessDetails2Request { }
    public class GetAccessDetails2Response { }
    public class LogSuccessfulRunRequest { }
    public class LogSuccessfulRunResponse { }
    public class LogDriveStatisticsRequest { }
    public class LogDriveStatisticsResponse { }
    public class LogPatientCountRequest { }
    public class LogPatientCountResponse { }
    public class LogEntryRequest { }
    public class LogEntryResponse { }
    public class GetLastSuccessfulRunDateRequest { }
    public class GetLastSuccessfulRunDateResponse { }
    public class GetPollIntervalRequest { }
    public class GetPollIntervalResponse { }
    public class GetRunWindowRequest { }
    public class GetRunWindowResponse { }
    public class GetAppointmentRequirementsRequest { }
    public class GetAppointmentRequirementsResponse { }
    public class GetApiTimeoutRequest { }
    public class GetApiTimeoutResponse { }
    public class CanReportRunRequest { }
    public class CanReportRunResponse { }
    public class VacuumDayRequest { }
    public class VacuumDayResponse { }
    public class LogSuccessfulVacuumRequest { }
    public class LogSuccessfulVacuumResponse { }
    public class SetupSiteRequest { }
    public class SetupSiteResponse { }
    public class CheckSiteExistsRequest { }
    public class CheckSiteExistsResponse { }
    public class GetPracticeCodeRequest { }
    public class GetPracticeCodeResponse { }
    public class CreateSiteRequest { }
    public class CreateSiteResponse { }
}
