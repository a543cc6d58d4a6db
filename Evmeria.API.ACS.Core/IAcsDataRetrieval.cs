namespace Evmeria.API.ACS.Core
{
    /// <summary>Fetches a practice's data files from the ACS data service and reports each one's outcome.</summary>
    public interface IAcsDataRetrieval
    {
        byte[] GetNextFile(string practiceCode, string secret, out string filename);

        bool ReportSuccess(string practiceCode, string secret, string file);

        bool ReportFailure(string practiceCode, string secret, string file);
    }
}
