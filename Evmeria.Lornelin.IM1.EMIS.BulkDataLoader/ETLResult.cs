/*
 * Defines three load outcomes: success, failure, or a retry.
 */
namespace Evmeria.Lornelin.IM1.EMIS.BulkDataLoader
{
    internal enum ETLResult
    {
        Success,
        Failure,
        Retry
    }
}
