/*
 * Wraps a session-based clinical system interface (IEMPACC_Call) behind IAccess and returns each
 * query's result as an XmlDocument. Every query method first calls Login, passes the current
 * SessionID plus its arguments, and reads the result, a message and a numeric status through out
 * parameters. A status of 1 means success, and the result object's string form is then parsed as
 * XML. Most methods quietly return null on any other status, while GetMedicalRecord,
 * GetPatientAppointments and GetPatientSequence turn other statuses into exceptions. All methods
 * share m_emPACC: LoginInteractive creates and configures it when it is null, and Login expects it
 * to be set already.
 */
using System;
using System.Xml;
using Evmeria.API.AllSystem.Common;
using Evmeria.API.EMIS.WEB.Concrete;
using Evmeria.EMISReporting.Core;
using Evmeria.EmisWeb.Logging;
using System.Globalization;

namespace Evmeria.API.EMIS.Common
{
    public class EMISAccess : IAccess
    {
        #region IAccess Members

#region properties
        /// <summary>
        /// Shared connection object read by every method. Login reads LoggedIn on it without a null
        /// check, so it must be assigned, either through LoginInteractive or directly since it is
        /// public, before any query runs.
        /// </summary>
        public IEMPACC_Call m_emPACC;
        #endregion

        /// <summary>
        /// Returns null if login fails, if the status is not 1, or if the result object is null.
        /// Otherwise the result's ToString is loaded as XML, and LoadXml throws XmlException if
        /// that text is not well-formed.
        /// </summary>
        public XmlDocument GetPatientDemographics(int patNumber)
        {
            XmlDocument xmlPatientDemographics = null;
            object patientDemographics = null, retMsg = null, error = null;
            if (Login())
            {
                m_emPACC.GetPatientDemographics(m_emPACC.SessionID, patNumber, out patientDemographics, out retMsg, out error);
                // Convert.ToInt32 on a null status gives 0, so a status that never came back
                // counts as failure rather than throwing.
                if (Convert.ToInt32(error) == 1)
                {
                    if (patientDemographics != null)
                    {
                        xmlPatientDemographics = new XmlDocument();
                        xmlPatientDemographics.LoadXml(patientDemographics.ToString());
                    }
                }
            }

            return xmlPatientDemographics;
        }

        public XmlDocument GetChangedPatients(DateTime since)
        {
            XmlDocument xmlChangedPatients = null;
            object changedPatient = null, retMsg = null, error = null;
            if (Login())
            {                  //dd/MM/yyyy HH:mm
                // The format gives a two-digit day and month, a four-digit year and a 24-hour time
                // to the minute, and seconds are dropped. InvariantCulture keeps the separators as
                // '/' and ':' whatever the thread culture is.
                m_emPACC.GetChangedPatients(m_emPACC.SessionID, since.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture), out changedPatient, out retMsg, out error);
                if (Convert.ToInt32(error) == 1)
                {
                    if (changedPatient != null)
                    {
                        xmlChangedPatients = new XmlDocument();
                        xmlChangedPatients.LoadXml(changedPatient.ToString());
                    }
                }
            }

            return xmlChangedPatients;
        }

        public XmlDocument GetCodedRecord(int patNumber)
        {
            XmlDocument xmlPatientCodedRecord = null;
            object patientCodedRecord = null, retMsg = null, error = null;
            if (Login())
            {
                m_emPACC.GetCodedRecord(m_emPACC.SessionID, patNumber, out patientCodedRecord, out retMsg, out error);
                if (Convert.ToInt32(error) == 1)
                {
                    if (patientCodedRecord != null)
                    {
                        xmlPatientCodedRecord = new XmlDocument();
                        xmlPatientCodedRecord.LoadXml(patientCodedRecord.ToString());
                    }
                }
            }

            return xmlPatientCodedRecord;
        }

        public XmlDocument GetEvents(int patNumber)
        {
            XmlDocument xmlPatientEvents = null;
            object patientEvents = null, retMsg = null, error = null;
            if (Login())
            {
                // The third argument is fixed at 0 for every call, and callers of GetEvents cannot
                // change it.
                m_emPACC.GetEvents(m_emPACC.SessionID, patNumber, 0, out patientEvents, out retMsg, out error);
                if (Convert.ToInt32(error) == 1)
                {
                    if (patientEvents != null)
                    {
                        xmlPatientEvents = new XmlDocument();
                        xmlPatientEvents.LoadXml(patientEvents.ToString());
                    }
                }
            }

            return xmlPatientEvents;
        }

        public XmlDocument GetMedicationIssues(int patNumber)
        {
            XmlDocument xmlMedicationIssues = null;
            object medicationIssues = null, retMsg = null, error = null;
            if (Login())
            {
                // The third argument is fixed at 365 here, and it is not exposed to callers.
                m_emPACC.GetMedicationIssues(m_emPACC.SessionID, patNumber, 365, out medicationIssues, out retMsg, out error);
                if (Convert.ToInt32(error) == 1)
                {
                    if (medicationIssues != null)
                    {
                        xmlMedicationIssues = new XmlDocument();
                        xmlMedicationIssues.LoadXml(medicationIssues.ToString());
                    }
                }
            }

            return xmlMedicationIssues;
        }

        public XmlDocument GetChangedPatientMedical(DateTime since)
        {
            XmlDocument xmlPatientMedical = null;
            object patientMedical = null, retMsg = null, error = null;
            if (Login())
            {
                // This uses the same since-format as GetChangedPatients but calls the MR variant.
                // Failures also collapse to a null result.
                m_emPACC.GetChangedPatientsMR(m_emPACC.SessionID, since.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture), out patientMedical, out retMsg, out error);
                if (Convert.ToInt32(error) == 1)
                {
                    if (patientMedical != null)
                    {
                        xmlPatientMedical = new XmlDocument();
                        xmlPatientMedical.LoadXml(patientMedical.ToString());
                    }
                }
            }

            return xmlPatientMedical;
        }

        /// <summary>
        /// Reuses an active session so that each query does not log in again. Otherwise it returns
        /// whatever EMLogin(false) reports. The query methods skip their call entirely and return
        /// null when this is false.
        /// </summary>
        public bool Login()
        {
            if (m_emPACC.LoggedIn)
            {
                return true;
            }

            return m_emPACC.EMLogin(false);
        }

        /// <summary>
        /// Credentials are only applied when no instance exists yet. If m_emPACC is already set,
        /// the arguments are ignored and the existing object is reused or logged in. The try/catch
        /// rethrows any exception from construction or SetValues unchanged.
        /// </summary>
        public bool LoginInteractive(string cdb, string password, string userid, string productId, string clinicalIp)
        {
            try{
            if (m_emPACC == null)
            {
                m_emPACC = new EMPACC_CallWeb();
                m_emPACC.SetValues(cdb, password, userid, productId, clinicalIp);
            }
                }catch
                {
					throw;
                }
            if (m_emPACC.LoggedIn)
            {
                return true;
            }

            return m_emPACC.EMLogin(false);
        }

        /// <summary>
        /// Does nothing when no instance exists. The instance is kept after logout, so a later
        /// Login goes through LoggedIn and then EMLogin on the same object with its earlier values.
        /// </summary>
        public void Logout()
        {
            if (m_emPACC != null)
            {
                m_emPACC.EMLogout();
            }
        }

        public XmlDocument GetOrganisationDetails()
        {
            XmlDocument xmlOrganisation = null;
            object organisationDetails = null, retMsg = null, error = null;
            if (Login())
            {
                m_emPACC.GetOrganisation(m_emPACC.SessionID, out organisationDetails, out retMsg, out error);

                if (Convert.ToInt32(error) == 1)
                {
                    if (organisationDetails != null)
                    {
                        xmlOrganisation = new XmlDocument();
                        xmlOrganisation.LoadXml(organisationDetails.ToString());
                    }
                }
            }

            return xmlOrganisation;
        }

        /// <summary>
        /// Unlike the simpler getters, any status other than 1 raises an exception here. Null is
        /// returned only when login fails or when a successful call yields a null record.
        /// </summary>
        public XmlDocument GetMedicalRecord(int patNumber)
        {
            XmlDocument xmlMRecord = null;
            object mRecord = null, retMsg = null, error = null;
            if (Login())
            {
                m_emPACC.GetMedicalRecord(m_emPACC.SessionID, patNumber, out mRecord, out retMsg, out error);
                if (Convert.ToInt32(error) == 1)
                {
                    if (mRecord != null)
                    {
                        xmlMRecord = new XmlDocument();
                        xmlMRecord.LoadXml(mRecord.ToString());
                    }
                }
                else
                {
                    // Status 2 maps to UnauthorizedAccessException (access denied), 3 to
                    // ArgumentException (patient not found), 4 to UnauthorizedAccessException
                    // (restricted record), and anything else, including 0 from a null status, to a
                    // plain Exception. Each case logs the patient number and retMsg before
                    // throwing.
                    switch (Convert.ToInt32(error))
                    {
                        case 2:
                            Logger.LogError(this.ToString(), string.Format("Patient: {0} failed with Error: {1}", patNumber, retMsg.ToString()),false);
                            throw new UnauthorizedAccessException("Access Denied to the emis web clinical system");
                        case 3:
                            Logger.LogError(this.ToString(), string.Format("Patient: {0} failed with Error: {1}", patNumber, retMsg.ToString()),false);
                            throw new ArgumentException("The Patient passed to the Emis Web API was not found");
                        case 4:
                            Logger.LogError(this.ToString(), string.Format("Patient: {0} failed with Error: {1}", patNumber, retMsg.ToString()), false);
                            throw new UnauthorizedAccessException("The patient record requested is restricted");
                        default:
                            Logger.LogError(this.ToString(), string.Format("Patient: {0} failed with Error: {1}", patNumber, retMsg.ToString()),false);
                            throw new Exception("There was an unspecified error retrieving the medical record from emis");
                    }
                }
            }

            return xmlMRecord;
        }

        /// <summary>
        /// The patient number is sent as a string, and both dates are reduced to "dd/MM/yyyy" with
        /// no time part. Non-1 statuses throw as in GetMedicalRecord but are not logged first.
        /// </summary>
        public XmlDocument GetPatientAppointments(DateTime from, DateTime to, int patNumber)
        {
            XmlDocument xmlAppoitments = null;
            object appointmentSummary = null, retMsg = null, error = null;
            if (Login())
            {
                m_emPACC.GetPatientAppointments(m_emPACC.SessionID, patNumber.ToString(), from.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), to.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), out appointmentSummary, out retMsg, out error);
                if (Convert.ToInt32(error) == 1)
                {
                    if (appointmentSummary != null)
                    {
                        xmlAppoitments = new XmlDocument();
                        xmlAppoitments.LoadXml(appointmentSummary.ToString());
                    }
                }
                else
                {
                    switch (Convert.ToInt32(error))
                    {
                        case 2:
                            throw new UnauthorizedAccessException("Access Denied to the emis web clinical system");
                        case 3:
                            // An empty date range is reported as status 3, so callers get an
                            // ArgumentException rather than an empty document.
                            throw new ArgumentException("The Patient passed to the Emis Web API had no appointments for the specified date period");
                        case 4:
                            throw new UnauthorizedAccessException("The patient record requested is restricted");
                        default:
                            throw new Exception("There was an unspecified error retrieving the medical record from emis");
                    }
                }
            }

            return xmlAppoitments;
        }

        /// <summary>
        /// Returns a two-element array: element 0 is the raw status object and element 1 is the
        /// parsed XmlDocument or null. A failed login is only logged, and the array is still
        /// returned instead of an exception being thrown.
        /// </summary>
        public object[] GetPatientSequence(int startId, int numberOfPatients)
        {
            object patientSequence = null, retMsg = null;

            // Holds the patient batch returned for startId and
            // numberOfPatients.
            XmlDocument xmlPatientSequence = null;
            // If login fails, this placeholder is what ends up in element 0. It is a plain object,
            // not a number, so Convert.ToInt32 on it throws InvalidCastException, and callers must
            // check element 1 or handle that case.
            object error = new object();

            if (Login())
            {

                // startId and numberOfPatients are passed through unchanged, which lets callers
                // page through patients batch by batch.
                m_emPACC.GetPatientSequence(m_emPACC.SessionID, startId, numberOfPatients, out patientSequence, out retMsg, out error);

                if (Convert.ToInt32(error) == 1)
                {
                    if (patientSequence != null)
                    {
                        xmlPatientSequence = new XmlDocument();
                        xmlPatientSequence.LoadXml(patientSequence.ToString());
                    }
                }
                else
                {
                    switch (Convert.ToInt32(error))
                    {
                        // Status -1 is handled only in this method. It puts retMsg into the
                        // exception message and, unlike the other cases, writes no log entry.
                        case -1:
                            throw new Exception("Technical Error getting patients from emis: " + retMsg.ToString());
                        case 2:
                            Logger.LogError(this.ToString(), "Access Denied to the emis clinical system", false);
                            throw new UnauthorizedAccessException("Access Denied to the emis clinical system");
                        case 3:
                            Logger.LogError(this.ToString(), "No patients were found that meet the criteria", false);
                            throw new ArgumentException("No patients were found that meet the criteria");
                        default:
                            Logger.LogError(this.ToString(), "There was an unspecified error retrieving the medical record from emis", false);
                            throw new Exception("There was an unspecified error retrieving the medical record from emis");
                    }
                }
            }
            else
            {
                Logger.LogError(this.ToString(), "Could not login to EMIS WEB", false);
            }

            // Every non-1 status throws above, so after a successful login this line is reached
            // only with a status of 1 in element 0. With a null result, element 1 is null.
            return new object[] { error, xmlPatientSequence };
        }

        #endregion
    }
}
