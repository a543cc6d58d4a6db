/*
 * Read-only TPP settings added on top of the base configuration contract. They cover the practice
 * code, where strategic reports are read and archived, and which reports are required. They also
 * cover the PostgreSQL and SQL Server bulk-load connection strings, passwords and batch sizes.
 */
using System.Collections.Generic;

namespace Evmeria.Lornelin.IM1.TPP.Common
{
    /// <summary>What the TPP loaders read from the TPP controller's configuration.</summary>
    public interface IConfiguration : BaseCommon.IConfiguration
    {
        string PracticeCode { get; }
        string StrategicReportDir { get; }
        string StrategicReportSubDir { get; }
        string ArchiveReportSubDir { get; }
        List<string> SRReportsRequired { get; }
        /// <summary>
        /// A string rather than a bool; CentralConfigTests stores it as "False".
        /// </summary>
        string ArchiveFiles { get; }
        string BulkLoadConnectionStringPostgres { get; }
        string BulkLoadDatabasePasswordPostgres { get; }
        string BulkLoadConnectionStringsqlserver { get; }
        string BulkLoadDatabasePasswordsqlserver { get; }
        int SQLServerCSVBatchSize { get; }
        int SQLServerBulkCopyBatchSize { get; }
        string DTSXPractices { get; }
    }
}
