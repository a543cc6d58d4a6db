namespace Evmeria.Lornelin.IM1.BaseCommon
{
    /// <summary>What every controller's configuration offers the controller base and the loaders.</summary>
    public interface IConfiguration
    {
        bool IsCurrent { get; set; }
        long ArchiveSizeThreshold { get; set; }
        int SourceID { get; set; }
    }
}
