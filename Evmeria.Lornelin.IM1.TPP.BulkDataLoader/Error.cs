/*
 * Holds a run's error state in memory and keeps two load settings in a per-practice XML file in
 * the current working directory. IsInError and CanReport are plain in-memory flags, while
 * CanDataLoad and LastLoaded read or write the candataload element of that file on every access,
 * creating it with defaults when it is absent. XPath lookups are lower case, so a file with
 * capitalised tags is lower-cased on disk and read again. Read and write failures are logged and
 * swallowed, so getters fall back to the cached or default value.
 */
using System;
using System.IO;
using System.Xml;
using Evmeria.Lornelin.Service.Logging;

namespace Evmeria.Lornelin.IM1.TPP.BulkDataLoader
{
    public class Error
    {
        private bool isInError;
        /// <summary>
        /// These defaults are what the getters return before any successful read.
        /// </summary>
        private bool canReport = true;
        private bool canDataLoad = true;
        private string configFilePath = string.Empty;
        public Error(string practice)
        {
            // A practice code "A1" gives "A1TPPIM1Config.xml" in the working directory.
            configFilePath = Path.Combine(Directory.GetCurrentDirectory(), practice + "TPPIM1Config.xml");
        }

        public bool IsInError
        {
            get { return isInError; }
            set { isInError = value; }
        }

        public bool CanReport
        {
            get { return canReport; }
            set { canReport = value; }
        }

        /// <summary>
        /// The whole text is lower-cased, values included, so "True" becomes "true", which
        /// bool.Parse still accepts.
        /// </summary>
        private void SetXPathToLowerCase()
        {
            string xml = null;
            using (StreamReader streamReader = new StreamReader(configFilePath))
            {
                xml = streamReader.ReadToEnd();
            }
            using (StreamWriter streamWriter = new StreamWriter(configFilePath))
            {
                streamWriter.Write(xml.ToLower());
            }

        }

        public bool CanDataLoad
        {
            get
            {
                try
                {
                    XmlNode canDataLoadNode = GetXMLConfigurationDocument().SelectSingleNode("/tppim1/candataload");
                    if (canDataLoadNode == null)
                    {
                        //We are possibly dealing with a practice that has a file where the capitalisations are in caps
                        //Force the file to be lower again.
                        SetXPathToLowerCase();
                        canDataLoadNode = GetXMLConfigurationDocument().SelectSingleNode("/tppim1/candataload");
                    }
                    // bool.Parse accepts "true" or "false" in any case; other text, or a node
                    // still missing, throws and the cached value is returned.
                    canDataLoad = bool.Parse(canDataLoadNode.InnerText);
                }
                catch (Exception ex)
                {
                    // ToString() gives the class's full type name, used as the log source.
                    LogWriter.Log(string.Format("ERROR: There were problems reading from the TPPIM1Config file to read the canDataLoad value: {0} ", ex.ToString()), ToString(), EventLogEntryType.Error);
                }
                return canDataLoad;
            }
            set
            {
                try
                {
                    XmlDocument document = GetXMLConfigurationDocument();
                    // As in the getter, a file with capitalised tag names is lowercased and read
                    // again, and a missing timestamp attribute is added.
                    XmlNode node = document.SelectSingleNode("/tppim1/candataload");
                    if (node == null)
                    {
                        SetXPathToLowerCase();
                        document = GetXMLConfigurationDocument();
                        node = document.SelectSingleNode("/tppim1/candataload");
                    }
                    // The timestamp attribute is added when missing, so the next line can always
                    // set it.
                    if (node.Attributes["timestamp"] == null)
                        node.Attributes.Append(document.CreateAttribute("timestamp"));
                    node.InnerText = value.ToString();
                    node.Attributes["timestamp"].Value = System.DateTime.Now.ToString();
                    document.Save(configFilePath);
                    LogWriter.Log(string.Format("The CanDataLoad flag has been set to: {0}", value.ToString()), ToString(), EventLogEntryType.SuccessAudit);

                }
                catch (Exception ex)
                {
                    LogWriter.Log(string.Format("ERROR: There were problems writing to TPPIM1Config file to set the canDataLoad value: {0} ", ex.ToString()), ToString(), EventLogEntryType.Error);
                }
            }
        }

        private XmlDocument GetXMLConfigurationDocument()
        {
            if (!File.Exists(configFilePath))
            {
                CreateXMLConfigFile();
            }
            string configXmlText = File.ReadAllText(configFilePath);
            XmlDocument document = new XmlDocument();
            document.LoadXml(configXmlText);
            return document;
        }

        private void CreateXMLConfigFile()
        {
            // Defaults to allowing loads, with lastsuccessfullyloaded at the minimum date; the
            // timestamp uses the current culture's DateTime format.
            string xmlDoc = string.Format("<?xml version='1.0' encoding='UTF-8' standalone='no' ?>" +
                                          "<TPPIM1>" +
                                          "<CanDataLoad timestamp='{0}' lastsuccessfullyloaded='01-01-0001'>true</CanDataLoad>" +
                                          "</TPPIM1>", DateTime.Now);


            XmlDocument document = new XmlDocument();
            // Lower-cased before loading so the tags match the lower-case XPath used elsewhere.
            document.LoadXml(xmlDoc.ToLower());


            document.Save(configFilePath);
        }

        public DateTime LastLoaded
        {
            get
            {
                DateTime lastLoaded = new DateTime();
                try
                {
                    // No lower-case retry here: a missing element throws, is logged and the
                    // minimum date is returned.
                    XmlNode canDataLoadNode = GetXMLConfigurationDocument().SelectSingleNode("/tppim1/candataload");
                    if (canDataLoadNode.Attributes["lastsuccessfullyloaded"] != null)
                    {
                        lastLoaded = DateTime.Parse(canDataLoadNode.Attributes["lastsuccessfullyloaded"].Value);
                    }
                    else
                    {
                        // A missing attribute is written back as the minimum date's short date
                        // string, using a freshly loaded document.
                        XmlDocument document = GetXMLConfigurationDocument();
                        XmlNode node = document.SelectSingleNode("/tppim1/candataload");
                        node.Attributes.Append(document.CreateAttribute("lastsuccessfullyloaded"));
                        node.Attributes["lastsuccessfullyloaded"].Value = lastLoaded.ToShortDateString();
                        document.Save(configFilePath);
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Log(string.Format("ERROR: Returning 01-01-0001.  There were problems reading from TPPIM1Config file to get the last processed date: {0} ", ex.ToString()), ToString(), EventLogEntryType.Error);
                }
                return lastLoaded;
            }
            set
            {
                try
                {
                    // The stored date only moves forward; value is compared with the getter, which
                    // re-reads the file. Because only the short date is stored, a later time on
                    // the stored day still counts as newer and rewrites the same date.
                    if (value > LastLoaded)
                    {
                        LogWriter.Log(string.Format("Setting lastLoaded to: {0}", value.ToShortDateString()), ToString(), EventLogEntryType.Information);
                        XmlDocument document = GetXMLConfigurationDocument();
                        XmlNode node = document.SelectSingleNode("/tppim1/candataload");
                        if (node.Attributes["lastsuccessfullyloaded"] == null)
                        {
                            node.Attributes.Append(node.OwnerDocument.CreateAttribute("lastsuccessfullyloaded"));
                        }
                        node.Attributes["lastsuccessfullyloaded"].Value = value.ToShortDateString();
                        document.Save(configFilePath);
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Log(string.Format("ERROR: There were problems writing to TPPIM1Config file to set the lastsuccessfullyloaded processed date: {0} ", ex.ToString()), ToString(), EventLogEntryType.Error);
                }
            }
        }
    }
}
