/*
 * Provides an extension method that turns a relay machine architecture value into a readable label
 * for display.
 */
using System;
using System.Net.Http.Headers;
using Obvilin.RemoteStatus.Common.Communication;

namespace Obvilin.RemoteStatus.Client
{
    internal static class MachineArchitectureStrings
    {
        public static string FriendlyString(this RemoteStatusRelayMachineArchitecture machineArchitecture)
        {
            switch (machineArchitecture) 
            {
                case RemoteStatusRelayMachineArchitecture.X86:
                    return "x86 32-bit";
                case RemoteStatusRelayMachineArchitecture.X64:
                    // X64 is shown as the 64-bit member of the x86 family.
                    return "x86 64-bit";
                case RemoteStatusRelayMachineArchitecture.ARM32:
                    return "ARM 32-bit";
                case RemoteStatusRelayMachineArchitecture.ARM64:
                    return "ARM 64-bit";
                default:
                    // Any other value, including a number cast to the enum that matches no named
                    // member, throws with that value attached.
                    throw new ArgumentOutOfRangeException(nameof(machineArchitecture), machineArchitecture, null);
            }
        }
    }
}
