/*
 * Loads an OpenHR XML file, taken from the first argument or from openhr/openhr.xml beside the
 * program. It turns the carer and registration elements into objects with XmlSerializer, prints
 * their main fields, and then serializes them back to text to show the round trip.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Evmeria.ACS.Loader.CyvaVan;

namespace Examples
{
    /// <summary>002: reads the two OpenHR elements with XmlSerializer, prints them and writes them back.</summary>
    static class OpenHRExample
    {
        public static void Run(string[] args)
        {
            string path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "openhr", "openhr.xml");
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            OpenHRPatient_carer_details carer = Read<OpenHRPatient_carer_details>(doc, "Patient_carer_details");
            OpenHRRegistration_history history = Read<OpenHRRegistration_history>(doc, "Registration_history");
            // A carer with no date of birth prints as (nil).
            Console.WriteLine("carer {0} {1} {2} ({3}) of patient {4}, authorised {5:yyyy-MM-dd}, born {6}",
                carer.pca_title, carer.pca_forenames, carer.pca_surname, carer.pca_relationship, carer.pca_pat_id,
                carer.pca_authorisation_date, carer.pca_dofb.HasValue ? carer.pca_dofb.Value.ToString("yyyy-MM-dd") : "(nil)");
            Console.WriteLine("registration of {0}: {1}/{2} on {3:yyyy-MM-dd}",
                history.rh_patient_person_id, history.rh_status, history.rh_caseload_status, history.rh_date);
            Console.WriteLine(Write(carer, "Patient_carer_details"));
            Console.WriteLine(Write(history, "Registration_history"));
        }

        public static T Read<T>(XmlDocument doc, string element)
        {
            // The root attribute makes the element name, not the type name, the expected root.
            XmlSerializer serializer = new XmlSerializer(typeof(T), new XmlRootAttribute(element));
            // Only the first element with that tag in the document is read, wherever it sits.
            return (T)serializer.Deserialize(new XmlNodeReader(doc.GetElementsByTagName(element)[0]));
        }

        public static string Write<T>(T value, string element)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T), new XmlRootAttribute(element));
            // A StringWriter reports UTF-16, so the XML declaration it writes names that encoding.
            StringWriter text = new StringWriter();
            serializer.Serialize(text, value);
            return text.ToString();
        }
    }
}
