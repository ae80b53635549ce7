/*
 * Names four processor architectures, fixed as values 0 through 3.
 */
namespace Obvilin.RemoteStatus.Common.Communication
{
    public enum RemoteStatusRelayMachineArchitecture
    {
        X86 = 0,
        X64 = 1,
        ARM32 = 2,
        ARM64 = 3
    }
}
