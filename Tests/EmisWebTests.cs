/*
 * Checks EMISAccess against PatientAccess_20100519Class, which answers from XML files in the
 * folder set in its static DataFolder. Each test gets a new instance, and so a fresh temporary
 * folder holding Setup.xml with the accepted login, an Organisation file and one file per call and
 * patient, named call_patient.xml. The tests log in, read records, end sessions, and check how
 * each failure surfaces: as false, as null or as an exception.
 */
using System;
using System.IO;
using System.Xml;
using EM_PACC;
using Evmeria.API.EMIS.Common;
using Xunit;

namespace Tests
{
    public class EmisWebTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "emisweb-" + Guid.NewGuid().ToString("N"));

        public EmisWebTests()
        {
            Directory.CreateDirectory(folder);
            // The Setup values match Login's defaults, so changing either side changes which
            // logins succeed.
            File.WriteAllText(Path.Combine(folder, "Setup.xml"), "<Setup Database='50002' ProductID='SUP' UserID='user' Password='pw' />");
            File.WriteAllText(Path.Combine(folder, "Organisation.xml"), "<Organisation>Surgery</Organisation>");
            // Each file's root is the call name and its text the patient number. For example,
            // Events_1001.xml holds <Events>1001</Events>, which Root turns into "Events 1001".
            foreach (int n in new[] { 1001, 1002 })
                foreach (string call in new[] { "PatientDemographics", "CodedRecord", "Events", "MedicationIssues", "MedicalRecord" })
                    File.WriteAllText(Path.Combine(folder, call + "_" + n + ".xml"), "<" + call + ">" + n + "</" + call + ">");
            // Four dd/MM/yyyy dates for patient 1002, two inside the first half of 2025 and two
            // outside it, to exercise the period filter.
            File.WriteAllText(Path.Combine(folder, "PatientAppointments_1002.xml"), "<AppointmentList><Appointment><Date>20/12/2024</Date></Appointment>" +
                "<Appointment><Date>01/01/2025</Date></Appointment><Appointment><Date>30/06/2025</Date></Appointment><Appointment><Date>01/07/2025</Date></Appointment></AppointmentList>");
            // DataFolder is static, so it is set last, after every file exists.
            PatientAccess_20100519Class.DataFolder = folder;
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        static bool Login(EMISAccess access, string cdb = "50002", string password = "pw", string product = "SUP")
        {
            return access.LoginInteractive(cdb, password, "user", product, "127.0.0.1");
        }

        static EMISAccess LoggedIn()
        {
            EMISAccess access = new EMISAccess();
            Assert.True(Login(access));
            return access;
        }

        static string Root(XmlDocument doc)
        {
            // Joins the root element's name and its whole inner text, e.g. "AppointmentList
            // 01/01/202530/06/2025" for two appointment dates.
            return doc.DocumentElement.Name + " " + doc.DocumentElement.InnerText;
        }

        [Fact]
        public void LoginFollowsEachInitializeAndLogonOutcome()
        {
            PatientAccess_20100519Class.DataFolder = Path.Combine(folder, "none");
            Assert.False(Login(new EMISAccess()));                    // no server: result 0
            PatientAccess_20100519Class.DataFolder = folder;
            Assert.False(Login(new EMISAccess(), cdb: "50003"));      // 2: database not opened
            Assert.False(Login(new EMISAccess(), product: "OTHER"));  // 3: supplier refused
            Assert.False(Login(new EMISAccess(), password: "bad"));   // Logon refused
            EMISAccess first = LoggedIn();
            EMISAccess second = new EMISAccess();
            Assert.True(Login(second, password: "bad"));              // 4: the open session is reused
            Assert.Equal(first.m_emPACC.SessionID, second.m_emPACC.SessionID);
        }

        [Fact]
        public void GettersReturnTheRecords()
        {
            EMISAccess access = LoggedIn();
            Assert.Equal("PatientDemographics 1001", Root(access.GetPatientDemographics(1001)));
            Assert.Equal("CodedRecord 1002", Root(access.GetCodedRecord(1002)));
            Assert.Equal("Events 1001", Root(access.GetEvents(1001)));
            Assert.Equal("MedicationIssues 1002", Root(access.GetMedicationIssues(1002)));
            Assert.Equal("MedicalRecord 1001", Root(access.GetMedicalRecord(1001)));
            // The period is inclusive at both ends: 01/01/2025 and 30/06/2025 are kept, while
            // 20/12/2024 and 01/07/2025 are dropped.
            Assert.Equal("AppointmentList 01/01/202530/06/2025", Root(access.GetPatientAppointments(new DateTime(2025, 1, 1), new DateTime(2025, 6, 30), 1002)));
            Assert.Equal("Organisation Surgery", Root(access.GetOrganisationDetails()));
        }

        [Fact]
        public void ChangedPatientsAndSequenceListPatients()
        {
            // Back-dating one file per patient leaves 1002 as the only recent demographics since
            // 2021 and 1001 as the only recent medical record.
            File.SetLastWriteTime(Path.Combine(folder, "PatientDemographics_1001.xml"), new DateTime(2020, 1, 1));
            File.SetLastWriteTime(Path.Combine(folder, "MedicalRecord_1002.xml"), new DateTime(2020, 1, 1));
            EMISAccess access = LoggedIn();
            Assert.Equal("Patients 1002", Root(access.GetChangedPatients(new DateTime(2021, 1, 1))));
            Assert.Equal("Patients 1001", Root(access.GetChangedPatientMedical(new DateTime(2021, 1, 1))));
            // GetPatientSequence returns an object array whose element 1 is the document. Starting
            // from 0 it lists both patients; starting from 1001 it lists only the one after it.
            Assert.Equal("Patients 10011002", Root((XmlDocument)access.GetPatientSequence(0, 10)[1]));
            object[] sequence = access.GetPatientSequence(1001, 10);
            Assert.Equal(1, sequence[0]);
            Assert.Equal("Patients 1002", Root((XmlDocument)sequence[1]));
        }

        [Fact]
        public void LogoutEndsTheSessionAndDisposeCompletes()
        {
            EMISAccess access = LoggedIn();
            string session = access.m_emPACC.SessionID;
            access.Logout();
            Assert.False(access.m_emPACC.LoggedIn);
            // After Logout a getter still answers, under a new SessionID. After Dispose, EMLogin
            // throws.
            Assert.NotNull(access.GetOrganisationDetails());
            Assert.NotEqual(session, access.m_emPACC.SessionID);
            access.m_emPACC.Dispose();
            Assert.Throws<ObjectDisposedException>(() => access.m_emPACC.EMLogin(false));
        }

        [Fact]
        public void FailedCallsFollowTheOutcomeCodes()
        {
            EMISAccess refused = new EMISAccess();
            Assert.False(Login(refused, password: "bad"));
            Assert.Null(refused.GetPatientSequence(0, 10)[1]);        // no login: no document, no throw

            EMISAccess access = LoggedIn();
            Assert.Null(access.GetPatientDemographics(999));           // 3: most getters give null
            Assert.Throws<ArgumentException>(() => access.GetMedicalRecord(999));
            Assert.Throws<ArgumentException>(() => access.GetPatientAppointments(new DateTime(2023, 1, 1), new DateTime(2023, 12, 31), 1002));  // none in the period
            Assert.Throws<ArgumentException>(() => access.GetPatientSequence(1002, 10));

            // Ending the shared session from another EMISAccess also ends access's session, so the
            // calls below see access denied.
            LoggedIn().Logout();                                       // shares the session (4) and ends it
            Assert.Null(access.GetCodedRecord(1001));                  // 2: access denied
            Assert.Throws<UnauthorizedAccessException>(() => access.GetMedicalRecord(1001));
            Assert.Throws<UnauthorizedAccessException>(() => access.GetPatientAppointments(DateTime.Today, DateTime.Today, 1001));
            Assert.Throws<UnauthorizedAccessException>(() => access.GetPatientSequence(0, 10));
        }
    }
}
