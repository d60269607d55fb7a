/*
 * Backup callback that takes user data, an event, a pointer and callback info by ref, and returns
 * an int.
 */
using System;

namespace NorveTor.Native
{
    public delegate int HDDBackup_Callback(IntPtr pUserData, HDDBackupEvent eEvent, IntPtr lpParam1, ref HDDCALLBACKINFO lpParam2);
}
