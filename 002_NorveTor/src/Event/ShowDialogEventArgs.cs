/*
 * Event arguments asking the UI to show a dialog. Each carries an ActionType, an ActionEvent and a
 * utility object. There is one constructor overload per utility class, so each pairing is chosen
 * at compile time. The ODD backup overload differs from the rest: it takes the native
 * ShowDialogStatus and derives the ActionEvent through ChangeODDBackupEventToLocal, instead of
 * receiving one directly. Because ActionUtility is dynamic, a handler's member access on it is
 * bound at run time against whichever utility class was stored.
 */
using NorveTor.Native;

namespace NorveTor.Event
{
    public delegate void ShowDialogEventHandler(object sender, ShowDialogEventArgs e);

    /// <summary>
    /// ActionUtility is the utility object matching ActionEvent; the runners read the handler's
    /// answer back from it. ResultCode is settable so the handler can hand the dialog's answer back to the
    /// raiser.
    /// </summary>
    public class ShowDialogEventArgs : System.EventArgs
    {
        public ActionType ActionType { get; private set; }
        public ActionEvent ActionEvent { get; private set; }
        /// <summary>
        /// Keeps the enum's default value until a handler assigns one.
        /// </summary>
        public ShowDialogResult ResultCode { get; set; }
        /// <summary>
        /// Typed dynamic so any utility class fits. The two-argument constructor leaves it null.
        /// </summary>
        public dynamic ActionUtility { get; set; }

        /// <summary>
        /// The status is translated before the utility is stored. A status without a case in the
        /// translation leaves ActionEvent at the enum's default value.
        /// </summary>
        public ShowDialogEventArgs(ActionType actionType, ShowDialogStatus status, ODDBackupActionUtility utility)
        {
            ActionType = actionType;
            ChangeODDBackupEventToLocal(status);
            ActionUtility = utility;
        }

        public ShowDialogEventArgs(ActionType actionType, ActionEvent actionEvent)
        {
            ActionType = actionType;
            ActionEvent = actionEvent;
        }

        /// <summary>
        /// Sets the same fields as the chained overloads below, but assigns them directly instead
        /// of calling the two-argument constructor.
        /// </summary>
        public ShowDialogEventArgs(ActionType actionType, ActionEvent actionEvent, ODDRestoreActionUtility utility)
        {
            ActionType = actionType;
            ActionEvent = actionEvent;
            ActionUtility = utility;
        }

        public ShowDialogEventArgs(ActionType actionType, ActionEvent actionEvent, ConflictActionUtility utility)
        {
            ActionType = actionType;
            ActionEvent = actionEvent;
            ActionUtility = utility;
        }

        /// <summary>
        /// Chains to the two-argument constructor for ActionType and ActionEvent, then adds the
        /// utility. The three overloads after this one follow the same pattern.
        /// </summary>
        public ShowDialogEventArgs(ActionType actionType, ActionEvent actionEvent, CommonDialogActionUtility utility)
            : this(actionType, actionEvent)
        {
            ActionUtility = utility;
        }

        public ShowDialogEventArgs(ActionType actionType, ActionEvent actionEvent, MissingBackupTargetDialogActionUtility utility)
            : this(actionType, actionEvent)
        {
            ActionUtility = utility;
        }

        public ShowDialogEventArgs(ActionType actionType, ActionEvent actionEvent, CloseDialogActionUtility utility)
            : this(actionType, actionEvent)
        {
            ActionUtility = utility;
        }

        public ShowDialogEventArgs(ActionType actionType, ActionEvent actionEvent, ConnectToRemoteActionUtility utility)
            : this(actionType, actionEvent)
        {
            ActionUtility = utility;
        }

        /// <summary>
        /// Change the ODD Backup event(enum ShowDialogStatus) to the UI event(enum ActionEvent).
        /// </summary>
        private void ChangeODDBackupEventToLocal(ShowDialogStatus status)
        {
            // There is no default branch, so an unlisted status leaves ActionEvent unchanged.
            // Because this runs from the constructor, that means the enum's default value.
            switch (status)
            {
                case ShowDialogStatus.SDS_ChangeDrive:
                    ActionEvent = NorveTor.Event.ActionEvent.Backup_ODD_ChangeDrive;
                    break;
                case ShowDialogStatus.SDS_DiscExistingWarning:
                    ActionEvent = NorveTor.Event.ActionEvent.Backup_ODD_DiscExistingWarning;
                    break;
                case ShowDialogStatus.SDS_EraseRW:
                    ActionEvent = NorveTor.Event.ActionEvent.Backup_ODD_EraseRW;
                    break;
                case ShowDialogStatus.SDS_Unknown:
                    ActionEvent = ActionEvent.Unknown;
                    break;
                case ShowDialogStatus.SDS_WaitCDEnd:
                    ActionEvent = NorveTor.Event.ActionEvent.Backup_ODD_WaitCDEnd;
                    break;
                case ShowDialogStatus.SDS_WaitCDRefresh:
                    ActionEvent = NorveTor.Event.ActionEvent.Backup_ODD_WaitCDRefresh;
                    break;
                case ShowDialogStatus.SDS_WaitCDStart:
                    ActionEvent = NorveTor.Event.ActionEvent.Backup_ODD_WaitCDStart;
                    break;
                // Out-of-space maps to the general NotEnoughDiskSpace event rather than to a
                // Backup_ODD-specific one.
                case ShowDialogStatus.SDS_NotEnoughDiskSpace:
                    ActionEvent = NorveTor.Event.ActionEvent.NotEnoughDiskSpace;
                    break;
                // This status is surfaced as the generic ODD limitation-check event.
                case ShowDialogStatus.SDS_CheckRedOrBlueLimitation:
                    ActionEvent = NorveTor.Event.ActionEvent.Backup_ODD_CheckLimitation;
                    break;
                case ShowDialogStatus.SDS_MultisessionNotSupported:
                    ActionEvent = NorveTor.Event.ActionEvent.Backup_ODD_MultisessionNotSupported;
                    break;
            }
        }
    }
}
