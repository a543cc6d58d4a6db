namespace Evmeria.API.AllSystem.Common
{
    /// <summary>
    /// One session on a clinical system's patient access API.
    /// </summary>
    public interface IEMPACC_Call
    {
        object GetPatientSequence(string sessionId, int lastPatient, int numberOfPatientsToReturn, out object objPatients, out object objError, out object objOutcomeStatus);
        object GetChangedPatients(object p, object p_2, out object objPatients, out object objError, out object objOutcomeStatus);
        object GetCodedRecord(string p, int patNumber, out object objCodedRec, out object objError, out object objOutcomeStatus);
        object GetEvents(string p, int patNumber, int p_2, out object objEvents, out object objError, out object objOutcomeStatus);
        object GetMedicationIssues(string p, int patNumber, int p_2, out object objIssues, out object objError, out object objOutcomeStatus);
        object GetChangedPatientsMR(string p, string p_2, out object objPatients, out object objError, out object objOutcomeStatus);
        object GetOrganisation(string p, out object objOrganisation, out object objError, out object objOutcomeStatus);
        object GetMedicalRecord(string p, int patNumber, out object objMedicalRecord, out object objError, out object objOutcomeStatus);
        object GetPatientAppointments(string p, string p_2, string p_3, string p_4, out object objAppointments, out object objError, out object objOutcomeStatus);
        object GetPatientDemographics(string p, int patNumber, out object objDemos, out object objError, out object objOutcomeStatus);
        void Dispose();
        bool EMLogin(bool serviceFlag);
        void EMLogout();
        string ErrorMessage { get; }
        bool LoggedIn { get; }
        object Practice { get; set; }
        string SessionID { get; }
        void SetValues(string cdb, string password, string userid, string productId, string clinicalIp);
    }
}
