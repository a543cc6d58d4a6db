namespace Evmeria.Lornelin.IM1.EMIS.Common
{
    /// <summary>What the EMIS decryption, bulk loader and key delivery client use of the EMIS controller's configuration.</summary>
    public interface IConfiguration
    {
        string GpgPrivateKeyPath { get; }
        string AgreementGUID { get; set; }
        string PracticeCode { get; }
        string KeyMasterWebService { get; }
        string GpgExePath { get; }
        string PassPhrase { get; }
        string LocalExtractionDirectory { get; }
        int BulkLoadBlocks { get; set; }
        string BulkLoadConnectionString { get; }
        string BulkLoadDatabasePassword { get; }
    }
}
