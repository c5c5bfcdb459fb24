/*
 * Registers the login helper, identified by the bundle identifier plus ".Helper", through
 * ServiceManagement's SMLoginItemSetEnabled via P/Invoke. It logs the returned flag and catches
 * any exception, so a failure here never stops the app from launching.
 */
using CoreFoundation;
using Serilog;
using System;
using System.Runtime.InteropServices;

namespace LocalFiles.Mac
{
    public class StartAtLoginHelper
    {
        public static ILogger Logger = Log.ForContext<StartAtLoginHelper>();

        [DllImport("/System/Library/Frameworks/ServiceManagement.framework/ServiceManagement", EntryPoint = "SMLoginItemSetEnabled")]
        static extern bool SMLoginItemSetEnabled(IntPtr aId, bool aEnabled);

        public static void StartAtLogin()
        {
            try
            {
                var result = SMLoginItemSetEnabled(new CFString(Program.BundleIdentifier + ".Helper").Handle, true);
                Log.Debug("Configure login item result: {result}", result);
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Could not configure login item");
            }
        }
    }
}
