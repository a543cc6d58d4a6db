/*
 * Signature for running one block's load over the given paths, returning whether it succeeded.
 */
using Evmeria.Lornelin.IM1.EMIS.Common;

namespace Evmeria.Lornelin.IM1.EMIS.BulkDataLoader
{
    internal delegate bool AsynchDel(BlockManager b, IConfiguration conf, string[] fls);
}
