namespace NorveTor.Native
{
    /// <summary>
    /// PAI_Both is 3, so it equals PAI_Progress | PAI_File when tested as flags.
    /// </summary>
    public enum ProgressAvailableInfo
    {
        PAI_None = 0,
        PAI_Progress, // shows "currently X% done, if known"
        PAI_File, // shows "currently processing file [filename], if known" 
        PAI_Both, // shows the above
    }
}
