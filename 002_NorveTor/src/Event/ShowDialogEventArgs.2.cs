namespace NorveTor.Event
{
    /// <summary>
    /// Raised to ask the UI to show a dialog.
    /// </summary>
    public delegate void ShowDialogEventHandler(object sender, ShowDialogEventArgs e);
}
