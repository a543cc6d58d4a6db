/*
 * Fetches data files from the ACS web service and reports each file's outcome back to it, creating
 * a new ACSDataServiceClient for every call. GetNextFile returns the file bytes and sets the file
 * name. ReportSuccess and ReportFailure each make one call and return the service's boolean reply.
 */
using Evmeria.API.ACS.ACSDataService;
using Evmeria.API.ACS.Core;
using Evmeria.EmisWeb.Logging;
using System;
using System.Threading;

namespace Evmeria.API.ACS
{
    public class ACSAccess : IAcsDataRetrieval
    {
        /// <summary>
        /// Blocks until a call succeeds: each exception is logged, the first is kept in ex, and the
        /// thread sleeps 60 seconds before retrying; ex is never rethrown.
        /// </summary>
        public byte[] GetNextFile(string practiceCode, string secret, out string filename)
        {
            filename = "";
            bool done = false;
            byte[] returnData = null;
            Exception ex = null;
            while (!done)
            {
                try
                {
                    Logger.LogInfo(ToString(), "Requesting next file for practice: " + practiceCode, false);
                    DataFile file = new ACSDataService.ACSDataServiceClient().GetNextFileDataV2(practiceCode, secret);
                    returnData = file.Data;
                    filename = file.Filename;
                    done = true;
                }
                catch (Exception e)
                {
                    Logger.LogError("WebServiceAccess", "Error in GetNextFile:" + e.Message + "\r\n" + e.StackTrace, false);
                    if (ex == null)
                    {
                        ex = e;
                    }
                    Thread.Sleep(60000);
                }

                // After any failure ex stays set, so later passes end only through done.
                if (ex == null)
                {
                    break;
                }
            }
            return returnData;
        }

        public bool ReportSuccess(string practiceCode, string secret, string file)
        {
            bool done = false;
            bool retVal = false;
            while (!done)
            {
                // The loop body runs once, and any exception from the client reaches the caller.
                retVal = new ACSDataService.ACSDataServiceClient().Success(practiceCode, secret, file);

                done = true;
            }
            return retVal;
        }

        public bool ReportFailure(string practiceCode, string secret, string file)
        {
            bool done = false;
            bool retVal = false;
            while (!done)
            {
                retVal = new ACSDataService.ACSDataServiceClient().Failure(practiceCode, secret, file);
                done = true;
            }
            return retVal;
        }
    }
}
