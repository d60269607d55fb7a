namespace NorveTor.Native
{
    /// <summary>
    /// Values are implicit and sequential from zero, so inserting or reordering members changes the
    /// codes the native side reports.
    /// </summary>
    public enum EllemexBurnResult
    {
        NBR_BURN_OK = 0,	      /** Burning finished successfully. */
        NBR_BURN_UNKNOWN_CD_FORMAT,	/** The CD format is unknown or incompatible with the currently selected burning options. */
        NBR_BURN_INVALID_DRIVE, /** The selected CD drive does not exist. */
        NBR_BURN_FAILED,	   /** The burning failed. */
        NBR_BURN_FUNCTION_NOT_ALLOWED,	/** This function is not allowed */
        NBR_BURN_DRIVE_NOT_ALLOWED, /** This drive is not allowed to burn */
        NBR_BURN_USER_ABORT,	      /** The user aborts the burning */
        NBR_BURN_BAD_MESSAGE_FILE, /** The MessageFile changes */ 
        NBR_BURN_UNSUPPORTED_MILLENIADISC, /** MilleniaDisc is not supported with this function */
    }
}
