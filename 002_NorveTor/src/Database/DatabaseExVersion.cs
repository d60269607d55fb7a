/*
 * Plain holder pairing setup script lines and a custom setup action with a Version.
 */
using BackItUp.NLogger;
using NorveTor.Native;
using System;

namespace NorveTor.Database
{
    class DatabaseExVersion
    {
        public string[] SetupScript;
        public Action<Version> CustomSetupAction;
        public Version Version;
    }
}
