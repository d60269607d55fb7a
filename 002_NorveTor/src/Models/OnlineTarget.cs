/*
 * Online destinations numbered 0 to 9; the last six, from value 4 on, are WebDav_ variants.
 */
namespace NorveTor.Models
{
    public enum OnlineTarget
    {
        EllemexCloud = 0,
        GoogleDrive,
        AmazonCloud,
        OneDrive,
        WebDav_Custom,
        WebDav_pCloud,
        WebDav_QLOUD,
        WebDav_MagentaCLOUD,
        WebDav_HiDrive,
        WebDav_1And1,
    }
}
