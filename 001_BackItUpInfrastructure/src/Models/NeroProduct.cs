namespace BackItUp.Infrastructure.Models
{
    /// <summary>
    /// The product's Windows Store catalogue. This build is no Store install
    /// (GenerationManager.IsWindowsStoreStrategy is false), so no Store id is known: the one member
    /// carries the product's own name only.
    /// </summary>
    public enum NeroProduct
    {
        [WindowsStoreInfo("BackItUp", "BackItUp", "Backup, sync and restore of files")]
        BackItUp
    }
}
