/*
 * Untyped session contract for a clinical system's patient access API. Each data call takes a
 * session identifier and returns an object. It passes its payload, error and outcome status back
 * through three out parameters that callers must cast. SetValues supplies credentials, and
 * EMLogin, EMLogout, LoggedIn, SessionID and ErrorMessage expose the session's state.
 */
namespace Evmeria.API.AllSystem.Common
{
    /// <summary>
    /// One session on a clinical system's patient access API.
    /// </summary>
    public interface IEMPACC_Call
    {
        /// <summary>
        /// Paging is by the last patient already returned plus a count, not by a start ID as in
        /// IAccess.
        /// </summary>
        object GetPatientSequence(string sessionId, int lastPatient, int numberOfPatientsToReturn, out object objPatients, out object objError, out object objOutcomeStatus);
        /// <summary>
        /// Here both sessionId and since are object, whereas GetChangedPatientsMR takes strings.
        /// </summary>
        object GetChangedPatients(object sessionId, object since, out object objPatients, out object objError, out object objOutcomeStatus);
        object GetCodedRecord(string sessionId, int patNumber, out object objCodedRec, out object objError, out object objOutcomeStatus);
        object GetEvents(string sessionId, int patNumber, int p_2, out object objEvents, out object objError, out object objOutcomeStatus);
        object GetMedicationIssues(string sessionId, int patNumber, int p_2, out object objIssues, out object objError, out object objOutcomeStatus);
        object GetChangedPatientsMR(string sessionId, string since, out object objPatients, out object objError, out object objOutcomeStatus);
        object GetOrganisation(string sessionId, out object objOrganisation, out object objError, out object objOutcomeStatus);
        object GetMedicalRecord(string sessionId, int patNumber, out object objMedicalRecord, out object objError, out object objOutcomeStatus);
        /// <summary>
        /// Patient number and both dates travel as strings, not int and DateTime.
        /// </summary>
        object GetPatientAppointments(string sessionId, string patNumber, string from, string to, out object objAppointments, out object objError, out object objOutcomeStatus);
        object GetPatientDemographics(string sessionId, int patNumber, out object objDemos, out object objError, out object objOutcomeStatus);
        void Dispose();
        bool EMLogin(bool serviceFlag);
        void EMLogout();
        string ErrorMessage { get; }
        bool LoggedIn { get; }
        object Practice { get; set; }
        string SessionID { get; }
        /// <summary>
        /// Takes the same five values, in the same order, as IAccess.LoginInteractive.
        /// </summary>
        void SetValues(string cdb, string password, string userid, string productId, string clinicalIp);
    }
}
