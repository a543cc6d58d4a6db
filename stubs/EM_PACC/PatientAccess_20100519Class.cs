// Stand-in for the EMIS Web patient access COM class EM_PACC.PatientAccess_20100519Class: a managed
// class with the calls the EMIS Web wrapper makes, answering from a folder of XML files (DataFolder).
// Setup.xml: <Setup Database= ProductID= UserID= Password= /> that the server accepts;
// <Call>_<patient number>.xml: one patient's answer to one call (e.g. MedicalRecord_500.xml;
// appointments are answered for the period asked, by each Appointment's Date); Organisation.xml: the practice.
// Sessions are shared by all instances, as on one server.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace EM_PACC
{
    /// <summary>
    /// Answers the wrapper's calls from the data folder through one login-then-session handshake
    /// kept in static fields. InitializeWithID checks ProductID and Database against Setup.xml; if
    /// no session is open it issues a new login ID, and if one is open it returns outcome 4 with
    /// that session's ID. Logon accepts only the issued login ID, clears it whatever the outcome,
    /// and opens a session when UserID and Password match. Every data call first passes Open, which
    /// gives outcome 2 unless the session ID is the open one. It then reads one named file, giving
    /// outcome 3 if the file is absent, or merges per-patient files into a Patients element,
    /// ordered by the number after the call name and underscore and cut to the count asked. Logout
    /// closes the session, so InitializeWithID issues login IDs again.
    /// </summary>
    public class PatientAccess_20100519Class
    {
        private static string folder;
        private static string issuedLoginID;
        private static string openSessionID;

        /// <summary>The folder answered from; setting it starts with no session.</summary>
        public static string DataFolder
        {
            get { return folder; }
            set { folder = value; issuedLoginID = null; openSessionID = null; }
        }

        private static XElement Setup()
        {
            string file = folder == null ? null : Path.Combine(folder, "Setup.xml");
            return file != null && File.Exists(file) ? XElement.Load(file) : null;
        }

        public object InitializeWithID(int appType, string serverIP, string s1, string s2, string database, string productID,
            ref object cdb, ref object productName, ref object productVersion, ref object loginID, ref object errorMessage, ref object outcomeStatus, ref object sessionID)
        {
            loginID = null; sessionID = null; errorMessage = "";
            XElement setup = Setup();
            if (setup == null)
            {
                errorMessage = "No clinical database is set up";
                outcomeStatus = 0;
                return 0;
            }
            if (productID != (string)setup.Attribute("ProductID")) { outcomeStatus = 3; errorMessage = "Supplier ID not accepted"; }
            else if (database != (string)setup.Attribute("Database")) { outcomeStatus = 2; errorMessage = "Database " + database + " could not be opened"; }
            else if (openSessionID != null) { outcomeStatus = 4; sessionID = openSessionID; }
            else { outcomeStatus = 1; cdb = database; issuedLoginID = Guid.NewGuid().ToString(); loginID = issuedLoginID; }
            return 1;
        }

        public void Logon(string loginID, string userID, string password, ref object sessionID, ref object errorMessage, ref object outcomeStatus)
        {
            sessionID = null; errorMessage = "";
            XElement setup = Setup();
            if (loginID == null || loginID != issuedLoginID) { outcomeStatus = 4; errorMessage = "Login ID not valid"; }
            else if (userID != (string)setup.Attribute("UserID") || password != (string)setup.Attribute("Password")) { outcomeStatus = 2; errorMessage = "User name or password not accepted"; }
            else { outcomeStatus = 1; openSessionID = Guid.NewGuid().ToString(); sessionID = openSessionID; }
            issuedLoginID = null;
        }

        public void Logout()
        {
            openSessionID = null;
        }

        private static bool Open(string sessionID, out object data, out object error, out object outcomeStatus)
        {
            data = null; error = ""; outcomeStatus = 1;
            if (sessionID != null && sessionID == openSessionID) return true;
            error = "Session not valid"; outcomeStatus = 2;
            return false;
        }

        private static object Answer(string sessionID, string name, out object data, out object error, out object outcomeStatus)
        {
            if (Open(sessionID, out data, out error, out outcomeStatus))
            {
                string file = Path.Combine(folder, name + ".xml");
                if (File.Exists(file)) data = File.ReadAllText(file);
                else { error = "Not found: " + name; outcomeStatus = 3; }
            }
            return outcomeStatus;
        }

        private static object Patients(string sessionID, string call, Func<int, FileInfo, bool> pick, int count, out object data, out object error, out object outcomeStatus)
        {
            if (Open(sessionID, out data, out error, out outcomeStatus))
            {
                var found = new DirectoryInfo(folder).GetFiles(call + "_*.xml")
                    .Select(f => new { File = f, Number = int.Parse(Path.GetFileNameWithoutExtension(f.Name).Substring(call.Length + 1)) })
                    .Where(p => pick(p.Number, p.File)).OrderBy(p => p.Number).Take(count).ToList();
                if (found.Count > 0) data = new XElement("Patients", found.Select(p => XElement.Load(p.File.FullName))).ToString();
                else { error = "No patients found"; outcomeStatus = 3; }
            }
            return outcomeStatus;
        }

        private static DateTime Since(string since)
        {
            return DateTime.ParseExact(since, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
        }

        public object GetPatientDemographics(string sessionID, int patNumber, out object data, out object error, out object outcomeStatus)
        {
            return Answer(sessionID, "PatientDemographics_" + patNumber, out data, out error, out outcomeStatus);
        }

        public object GetCodedRecord(string sessionID, int patNumber, out object data, out object error, out object outcomeStatus)
        {
            return Answer(sessionID, "CodedRecord_" + patNumber, out data, out error, out outcomeStatus);
        }

        public object GetEvents(string sessionID, int patNumber, int p_2, out object data, out object error, out object outcomeStatus)
        {
            return Answer(sessionID, "Events_" + patNumber, out data, out error, out outcomeStatus);
        }

        public object GetMedicationIssues(string sessionID, int patNumber, int p_2, out object data, out object error, out object outcomeStatus)
        {
            return Answer(sessionID, "MedicationIssues_" + patNumber, out data, out error, out outcomeStatus);
        }

        public object GetMedicalRecord(string sessionID, int patNumber, out object data, out object error, out object outcomeStatus)
        {
            return Answer(sessionID, "MedicalRecord_" + patNumber, out data, out error, out outcomeStatus);
        }

        public object GetPatientAppointments(string sessionID, string patNumber, string from, string to, out object data, out object error, out object outcomeStatus)
        {
            Answer(sessionID, "PatientAppointments_" + patNumber, out data, out error, out outcomeStatus);
            if (data == null) return outcomeStatus;
            // Only the appointments from..to, both days included; none is outcome 3.
            XElement list = XElement.Parse((string)data);
            DateTime first = Day(from), last = Day(to);
            list.Descendants("Appointment").Where(a => { DateTime day = Day((string)a.Element("Date")); return day < first || day > last; }).Remove();
            if (list.Descendants("Appointment").Any()) data = list.ToString();
            else { data = null; error = "No appointments in the period"; outcomeStatus = 3; }
            return outcomeStatus;
        }

        private static DateTime Day(string date)
        {
            return DateTime.ParseExact(date, "dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        public object GetOrganisation(string sessionID, out object data, out object error, out object outcomeStatus)
        {
            return Answer(sessionID, "Organisation", out data, out error, out outcomeStatus);
        }

        public object GetPatientSequence(string sessionID, int lastPatient, int numberOfPatientsToReturn, out object data, out object error, out object outcomeStatus)
        {
            return Patients(sessionID, "PatientDemographics", (n, f) => n > lastPatient, numberOfPatientsToReturn, out data, out error, out outcomeStatus);
        }

        public object GetChangedPatients(string sessionID, string since, out object data, out object error, out object outcomeStatus)
        {
            return Patients(sessionID, "PatientDemographics", (n, f) => f.LastWriteTime >= Since(since), int.MaxValue, out data, out error, out outcomeStatus);
        }

        public object GetChangedPatientsMR(string sessionID, string since, out object data, out object error, out object outcomeStatus)
        {
            return Patients(sessionID, "MedicalRecord", (n, f) => f.LastWriteTime >= Since(since), int.MaxValue, out data, out error, out outcomeStatus);
        }
    }
}
