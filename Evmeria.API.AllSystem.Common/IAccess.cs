/*
 * Contract for reading one clinical system's patient data as XML. Per-patient records are fetched
 * by patient number, changes by a time, and appointments by a date range, alongside organisation
 * details, login and logout. Only GetPatientSequence returns a raw object array instead of an
 * XmlDocument.
 */
using System;
using System.Xml;

namespace Evmeria.API.AllSystem.Common
{
    /// <summary>
    /// Patient data access on a clinical system.
    /// </summary>
    public interface IAccess
    {
        XmlDocument GetPatientDemographics(int patNumber);
        XmlDocument GetChangedPatients(DateTime since);
        XmlDocument GetCodedRecord(int patNumber);
        XmlDocument GetEvents(int patNumber);
        XmlDocument GetMedicationIssues(int patNumber);
        XmlDocument GetChangedPatientMedical(DateTime since);
        bool Login();
        bool LoginInteractive(string cdb, string password, string userid, string productId, string clinicalIp);
        void Logout();
        XmlDocument GetOrganisationDetails();
        XmlDocument GetMedicalRecord(int patNumber);
        XmlDocument GetPatientAppointments(DateTime from, DateTime to, int patNumber);
        object[] GetPatientSequence(int startId, int numberOfPatients);
    }
}
