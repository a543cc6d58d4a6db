/*
 * Walks through the EMIS Web wrapper against a folder of XML data. It reads the accepted login
 * values from Setup.xml and shows a refused login. It then logs in and prints the organisation and
 * up to ten patients from the sequence, each with demographics, record events and appointments.
 * Finally it shows the error for a patient with no data and the state after logout.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using EM_PACC;
using Evmeria.API.EMIS.Common;

namespace Examples
{
    /// <summary>009+005: EMIS Web login, two patients' data and the organisation, logout (EM_PACC stand-in).</summary>
    static class EmisWebExample
    {
        public static void Run(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "emisweb");
            // Set before any access object is made, and the setter also clears any session that
            // was left open.
            PatientAccess_20100519Class.DataFolder = folder;
            XElement setup = XElement.Load(Path.Combine(folder, "Setup.xml"));
            string cdb = (string)setup.Attribute("Database"), user = (string)setup.Attribute("UserID");
            string password = (string)setup.Attribute("Password"), product = (string)setup.Attribute("ProductID");

            // A separate object is used, so the refused login leaves the one used below untouched.
            Console.WriteLine("login with a wrong password: {0}", new EMISAccess().LoginInteractive(cdb, "wrong", user, product, "127.0.0.1"));

            EMISAccess access = new EMISAccess();
            Console.WriteLine("login: {0}, session {1}", access.LoginInteractive(cdb, password, user, product, "127.0.0.1"), access.m_emPACC.SessionID);

            XmlDocument organisation = access.GetOrganisationDetails();
            Console.WriteLine("organisation: {0} ({1})", Text(organisation, "//Name"), Text(organisation, "//NationalPracticeCode"));

            object[] sequence = access.GetPatientSequence(0, 10);
            // The first element is printed as the outcome, and the second holds the patient list.
            XmlNodeList patients = ((XmlDocument)sequence[1]).SelectNodes("//Patient/DBID");
            Console.WriteLine("patient sequence (outcome {0}): {1} patients", sequence[0], patients.Count);
            foreach (XmlNode id in patients)
            {
                // int.Parse throws on a DBID that is not a whole number.
                int number = int.Parse(id.InnerText);
                XmlDocument demographics = access.GetPatientDemographics(number);
                Console.WriteLine("patient {0}: {1} {2} {3}, born {4}, NHS {5}", number, Text(demographics, "//Title"), Text(demographics, "//FirstNames"),
                    Text(demographics, "//FamilyName"), Text(demographics, "//DateOfBirth"), Text(demographics, "//NHSNumber"));
                foreach (XmlNode e in access.GetMedicalRecord(number).SelectNodes("//Event"))
                    Console.WriteLine("  record {0} {1} {2}", Text(e, "AssignedDate"), Text(e, "DisplayTerm"), Text(e, "Value"));
                foreach (XmlNode a in access.GetPatientAppointments(new DateTime(2024, 1, 1), new DateTime(2024, 12, 31), number).SelectNodes("//Appointment"))
                    Console.WriteLine("  appointment {0} {1} with {2}", Text(a, "Date"), Text(a, "Time"), Text(a, "Clinician"));
            }

            try
            {
                // Only ArgumentException is caught, so any other failure for this patient ends the
                // run.
                access.GetMedicalRecord(999);
            }
            catch (ArgumentException e)
            {
                Console.WriteLine("patient 999: {0}", e.Message);
            }

            access.Logout();
            Console.WriteLine("logged out: logged in {0}", access.m_emPACC.LoggedIn);
        }

        /// <summary>
        /// Missing elements print as empty text instead of throwing, so patients with partial data
        /// still print.
        /// </summary>
        static string Text(XmlNode node, string path)
        {
            XmlNode found = node.SelectSingleNode(path);
            return found == null ? "" : found.InnerText;
        }
    }
}
