using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ServiceModel;
using System.Xml.Serialization;
namespace Evmeria.EMISReporting.Core
{
    /// <summary>
    /// Evmeria.EMISReporting.Core.IConsultation
    /// </summary>
    public interface IConsultation
    {
        string AccompanyingHCPID { get; set; }
        string AppointmentSlotID { get; set; }
        string AssignedDate { get; set; }
        string ConsultationElementDBID { get; set; }
        string ConsultationType { get; set; }
        string DataSource { get; set; }
        string DatePart { get; set; }
        string DBID { get; set; }
        string Duration { get; set; }
        string EventDBID { get; set; }
        string FileStatus { get; set; }
        string GUID { get; set; }
        string HeaderScheme { get; set; }
        string HeaderTerm { get; set; }
        string HeaderValue { get; set; }
        string LocationID { get; set; }
        string LocationTypeID { get; set; }
        string OriginalAuthorDBID { get; set; }
        string OriginalAuthorSystemDate { get; set; }
        string PatientID { get; set; }
        string PolicyID { get; set; }
        string RefID { get; set; }
        string ToString();
        string TravelTime { get; set; }
        string UserID { get; set; }
    }

    /// <summary>
    /// Evmeria.EMISReporting.Core.IDataPrepare
    /// </summary>
    public interface IDataPrepare
    {
        void PrepareData();
        List<IPatient> Patients { get; set; }
        List<IConsultation> Consultations { get; set; }
        List<IEvent> Events { get; set; }
        List<IIssue> Issues { get; set; }
        List<ILocation> Locations { get; set; }
        List<ILocationType> LocationTypes { get; set; }
    }

    /// <summary>
    /// Evmeria.EMISReporting.Core.IEvent
    /// </summary>
    public interface IEvent
    {
        string Abnormal { get; set; }
        string AssignedDate { get; set; }
        string AssignedTime { get; set; }
        string AuthorID { get; set; }
        string CodeScheme { get; set; }
        string CodeTerm { get; set; }
        string CodeValue { get; set; }
        string DataSource { get; set; }
        string DatePart { get; set; }
        string DBID { get; set; }
        string DisplayTerm { get; set; }
        string Episodicity { get; set; }
        string EventType { get; set; }
        string FileStatus { get; set; }
        string GMS { get; set; }
        string GroupID { get; set; }
        string GUID { get; set; }
        string OriginalAuthor { get; set; }
        string PatientId { get; set; }
        string PolicyID { get; set; }
        string RefID { get; set; }
        string TemplateID { get; set; }
        string TemplateInstanceID { get; set; }
        string TermScheme { get; set; }
        string TermTerm { get; set; }
        string TermValue { get; set; }
        string ToString();
    }

    /// <summary>
    /// Evmeria.EMISReporting.Core.IIssue
    /// </summary>
    public interface IIssue
    {
        string AssignedDate { get; set; }
        string AuthorisedIssue { get; set; }
        string AuthorisedUserID { get; set; }
        string DateLastIssue { get; set; }
        string DateRxExpire { get; set; }
        string DBID { get; set; }
        string DispenserID { get; set; }
        string Dosage { get; set; }
        string DrugPreparationID { get; set; }
        string DrugPreparationMapCode { get; set; }
        string DrugPreparationMapScheme { get; set; }
        string DrugPreparationOldCode { get; set; }
        string DrugPreparationScheme { get; set; }
        string DrugPreparationTerm { get; set; }
        string DrugPreparationValue { get; set; }
        string DrugSource { get; set; }
        string Duration { get; set; }
        string EstimatedCost { get; set; }
        string FileStatus { get; set; }
        string GUID { get; set; }
        string IssueCount { get; set; }
        string IssueMethod { get; set; }
        string IssuerID { get; set; }
        string MedicationOrIssue { get; set; }
        string MixtureIndicator { get; set; }
        string OldGUID { get; set; }
        string OriginalAuthor { get; set; }
        string PatientId { get; set; }
        string PrescriptionType { get; set; }
        string Quantity { get; set; }
        string QuantityRepresentation { get; set; }
        string QuantityUnits { get; set; }
        string RefID { get; set; }
        string RxReviewDate { get; set; }
        string Status { get; set; }
        string ToString();
    }

    /// <summary>
    /// Evmeria.EMISReporting.Core.ILoader
    /// </summary>
    public interface ILoader
    {
        void Load();
    }

    /// <summary>
    /// Evmeria.EMISReporting.Core.ILocation
    /// </summary>
    public interface ILocation
    {
        string County { get; set; }
        string DBID { get; set; }
        string FileStatus { get; set; }
        string GUID { get; set; }
        string HouseNameFlat { get; set; }
        string LocationName { get; set; }
        string LocationTypeID { get; set; }
        string PostCode { get; set; }
        string RefID { get; set; }
        string Street { get; set; }
        string Telephone1 { get; set; }
        string Telephone2 { get; set; }
        string ToString();
        string Town { get; set; }
        string Village { get; set; }
    }

    /// <summary>
    /// Evmeria.EMISReporting.Core.ILocationType
    /// </summary>
    public interface ILocationType
    {
        string DBID { get; set; }
        string Description { get; set; }
        string FileStatus { get; set; }
        string GUID { get; set; }
        string RefID { get; set; }
        string ToString();
    }

    /// <summary>
    /// Evmeria.EMISReporting.Core.IPatient
    /// </summary>
    public interface IPatient
    {
        string AddressCounty { get; set; }
        string AddressHouseNameFlat { get; set; }
        string AddressPostCode { get; set; }
        string AddressStreet { get; set; }
        string AddressTown { get; set; }
        string AddressVillage { get; set; }
        string CallingName { get; set; }
        string DateOfBirth { get; set; }
        string DBID { get; set; }
        string FamilyName { get; set; }
        string FirstNames { get; set; }
        string HomeTelephone { get; set; }
        string MobilePhone { get; set; }
        string NHSNumber { get; set; }
        string PreviousNames { get; set; }
        string Sex { get; set; }
        string Title { get; set; }
        string ToString();
    }

    /// <summary>
    /// Evmeria.EMISReporting.Core.IPatientStatus
    /// </summary>
    public interface IPatientStatus
    {
        string CodeScheme { get; set; }
        string CodeTerm { get; set; }
        string CodeVaule { get; set; }
        string PatientId { get; set; }
        string PatientTypeScheme { get; set; }
        string PatientTypeTerm { get; set; }
        string PatientTypeValue { get; set; }
        string StatusDate { get; set; }
    }

    /// <summary>
    /// Evmeria.EMISReporting.Core.IStaff
    /// </summary>
    public interface IStaff
    {
        string DBID { get; set; }
        string RefID { get; set; }
        string GUID { get; set; }
        string Mnemonic { get; set; }
        string PCSUser { get; set; }
        string ActiveEMISUser { get; set; }
        string Title { get; set; }
        string FirstNames { get; set; }
        string LastName { get; set; }
        string CategoryDescription { get; set; }
        string NationalCode { get; set; }
        string PrescriptionCode { get; set; }
        string GmcCode { get; set; }
        string Scripts { get; set; }
        string Consulter { get; set; }
        string ContractStart { get; set; }
        string Email { get; set; }
        string RoleDBID { get; set; }
        string RoleLocationID { get; set; }
        string ToString();
    }

}

namespace Evmeria.EMISReporting.Core.EMISReporting {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://reporting.example/EMISReporting", ConfigurationName="EMISReporting.EMISReportingSoap")]
    public interface EMISReportingSoap {
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.AccessDetails))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject[]))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.SerializableException))]
        
        [System.ServiceModel.OperationContractAttribute(Action="http://reporting.example/EMISReporting/LogError", ReplyAction="*")]
        LogErrorResponse LogError(LogErrorRequest request);
        
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.AccessDetails))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject[]))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.SerializableException))]
        
        [System.ServiceModel.OperationContractAttribute(Action="http://reporting.example/EMISReporting/LogInfo", ReplyAction="*")]
        LogInfoResponse LogInfo(LogInfoRequest request);
        
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.AccessDetails))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject[]))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.SerializableException))]
        
        [System.ServiceModel.OperationContractAttribute(Action="http://reporting.example/EMISReporting/LogHeartbeat", ReplyAction="*")]
        LogHeartbeatResponse LogHeartbeat(LogHeartbeatRequest request);
        
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.AccessDetails))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject[]))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.SerializableException))]
        
        [System.ServiceModel.OperationContractAttribute(Action="http://reporting.example/EMISReporting/SuccessLogHeartbeat", ReplyAction="*")]
        SuccessLogHeartbeatResponse SuccessLogHeartbeat(SuccessLogHeartbeatRequest request);
        
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.AccessDetails))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject[]))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.SerializableException))]
        
        [System.ServiceModel.OperationContractAttribute(Action="http://reporting.example/EMISReporting/GetAccessDetails", ReplyAction="*")]
        GetAccessDetailsResponse GetAccessDetails(GetAccessDetailsRequest request);
        
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.AccessDetails))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject[]))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.SerializableException))]
        
        [System.ServiceModel.OperationContractAttribute(Action="http://reporting.example/EMISReporting/GetAccessDetails2", ReplyAction="*")]
        GetAccessDetails2Response GetAccessDetails2(GetAccessDetails2Request request);
        
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.AccessDetails))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject[]))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.SerializableException))]
        
        [System.ServiceModel.OperationContractAttribute(Action="http://reporting.example/EMISReporting/LogSuccessfulRun", ReplyAction="*")]
        LogSuccessfulRunResponse LogSuccessfulRun(LogSuccessfulRunRequest request);
        
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.AccessDetails))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject[]))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.SerializableException))]
        
        [System.ServiceModel.OperationContractAttribute(Action="http://reporting.example/EMISReporting/LogDriveStatistics", ReplyAction="*")]
        LogDriveStatisticsResponse LogDriveStatistics(LogDriveStatisticsRequest request);
        
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.AccessDetails))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject[]))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.SerializableException))]
        
        [System.ServiceModel.OperationContractAttribute(Action="http://reporting.example/EMISReporting/LogPatientCount", ReplyAction="*")]
        LogPatientCountResponse LogPatientCount(LogPatientCountRequest request);
        
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.AccessDetails))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject[]))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.SerializableException))]
        
        [System.ServiceModel.OperationContractAttribute(Action="http://reporting.example/EMISReporting/LogEntry", ReplyAction="*")]
        LogEntryResponse LogEntry(LogEntryRequest request);
        
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.AccessDetails))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject[]))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.SerializableException))]
        
        [System.ServiceModel.OperationContractAttribute(Action="http://reporting.example/EMISReporting/GetLastSuccessfulRunDate", ReplyAction="*")]
        GetLastSuccessfulRunDateResponse GetLastSuccessfulRunDate(GetLastSuccessfulRunDateRequest request);
        
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.AccessDetails))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject[]))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.SerializableException))]
        
        [System.ServiceModel.OperationContractAttribute(Action="http://reporting.example/EMISReporting/GetPollInterval", ReplyAction="*")]
        GetPollIntervalResponse GetPollInterval(GetPollIntervalRequest request);
        
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.AccessDetails))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject[]))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.SerializableException))]
        
        [System.ServiceModel.OperationContractAttribute(Action="http://reporting.example/EMISReporting/GetRunWindow", ReplyAction="*")]
        GetRunWindowResponse GetRunWindow(GetRunWindowRequest request);
        
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.AccessDetails))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject[]))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.SerializableException))]
        
        [System.ServiceModel.OperationContractAttribute(Action="http://reporting.example/EMISReporting/GetAppointmentRequirements", ReplyAction="*")]
        GetAppointmentRequirementsResponse GetAppointmentRequirements(GetAppointmentRequirementsRequest request);
        
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.AccessDetails))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject[]))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.SerializableException))]
        
        [System.ServiceModel.OperationContractAttribute(Action="http://reporting.example/EMISReporting/GetApiTimeout", ReplyAction="*")]
        GetApiTimeoutResponse GetApiTimeout(GetApiTimeoutRequest request);
        
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.AccessDetails))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject[]))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.SerializableException))]
        
        [System.ServiceModel.OperationContractAttribute(Action="http://reporting.example/EMISReporting/CanReportRun", ReplyAction="*")]
        CanReportRunResponse CanReportRun(CanReportRunRequest request);
        
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.AccessDetails))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject[]))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.SerializableException))]
        
        [System.ServiceModel.OperationContractAttribute(Action="http://reporting.example/EMISReporting/VacuumDay", ReplyAction="*")]
        VacuumDayResponse VacuumDay(VacuumDayRequest request);
        
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.AccessDetails))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject[]))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.SerializableException))]
        
        [System.ServiceModel.OperationContractAttribute(Action="http://reporting.example/EMISReporting/LogSuccessfulVacuum", ReplyAction="*")]
        LogSuccessfulVacuumResponse LogSuccessfulVacuum(LogSuccessfulVacuumRequest request);
        
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.AccessDetails))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject[]))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.SerializableException))]
        
        [System.ServiceModel.OperationContractAttribute(Action="http://reporting.example/EMISReporting/SetupSite", ReplyAction="*")]
        SetupSiteResponse SetupSite(SetupSiteRequest request);
        
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.AccessDetails))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject[]))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.SerializableException))]
        
        [System.ServiceModel.OperationContractAttribute(Action="http://reporting.example/EMISReporting/CheckSiteExists", ReplyAction="*")]
        CheckSiteExistsResponse CheckSiteExists(CheckSiteExistsRequest request);
        
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.AccessDetails))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject[]))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.SerializableException))]
        
        [System.ServiceModel.OperationContractAttribute(Action="http://reporting.example/EMISReporting/GetPracticeCode", ReplyAction="*")]
        GetPracticeCodeResponse GetPracticeCode(GetPracticeCodeRequest request);
        
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.AccessDetails))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.KeyValuePairOfObjectObject[]))]
        [System.ServiceModel.ServiceKnownType(typeof(Evmeria.EMISReporting.Core.EMISReporting.SerializableException))]
        
        [System.ServiceModel.OperationContractAttribute(Action="http://reporting.example/EMISReporting/CreateSite", ReplyAction="*")]
        CreateSiteResponse CreateSite(CreateSiteRequest request);
    }
}
