/*
 * Round-trips OpenHR carer details and registration history through XmlSerializer. It checks that
 * values, dates and an xsi:nil date survive being read, written and read again.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Evmeria.ACS.Loader.CyvaVan;
using Xunit;

namespace Tests
{
    public class OpenHRTests
    {
        static T RoundTrip<T>(string xml, string element, out string written)
        {
            // The root element name is given explicitly, so the XML's root must match it. The
            // written text is handed back for checks, and the value returned is the one read back
            // from that text, not the first read.
            XmlSerializer serializer = new XmlSerializer(typeof(T), new XmlRootAttribute(element));
            T value = (T)serializer.Deserialize(new StringReader(xml));
            StringWriter text = new StringWriter();
            serializer.Serialize(text, value);
            written = text.ToString();
            return (T)serializer.Deserialize(new StringReader(written));
        }

        [Fact]
        public void CarerDetailsRoundTripKeepsValuesAndNilDate()
        {
            string written;
            OpenHRPatient_carer_details carer = RoundTrip<OpenHRPatient_carer_details>(
                "<Patient_carer_details xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'><pca_per_id>P1</pca_per_id>" +
                "<pca_authorisation_date>2024-03-01T00:00:00</pca_authorisation_date><pca_surname>Smith</pca_surname>" +
                "<pca_dofb xsi:nil='true'/><pca_pat_id>4711</pca_pat_id></Patient_carer_details>",
                "Patient_carer_details", out written);
            Assert.Equal("P1", carer.pca_per_id);
            Assert.Equal("Smith", carer.pca_surname);
            Assert.Equal("4711", carer.pca_pat_id);
            Assert.Equal(new DateTime(2024, 3, 1), carer.pca_authorisation_date);
            // pca_dofb comes back null from xsi:nil, and the written XML keeps the nil marker
            // rather than leaving the element out.
            Assert.Null(carer.pca_dofb);
            Assert.Contains("<pca_dofb xsi:nil=\"true\" />", written);
        }

        [Fact]
        public void RegistrationHistoryRoundTrip()
        {
            string written;
            OpenHRRegistration_history history = RoundTrip<OpenHRRegistration_history>(
                "<Registration_history><rh_patient_person_id>4711</rh_patient_person_id><rh_status>R</rh_status>" +
                "<rh_date>2019-07-15T00:00:00</rh_date><rh_key>R-1</rh_key></Registration_history>",
                "Registration_history", out written);
            Assert.Equal("4711", history.rh_patient_person_id);
            Assert.Equal("R", history.rh_status);
            // A date without a zone reads back as that midnight, equal to the plain DateTime.
            Assert.Equal(new DateTime(2019, 7, 15), history.rh_date);
            Assert.Equal("R-1", history.rh_key);
        }
    }
}
