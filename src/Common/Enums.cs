/*
 * Shared enumerations: a success/failure status, processor architectures and container license
 * states; five versioned enums declare no members.
 */
namespace Obvilin.Common.BackendTypes
{
    public enum PlainStatus
    {
        Success = 0,
        Failure = 1
    }

    public enum RemoteStatusMachineArchitecture
    {
        X86 = 0,
        X64 = 1,
        ARM32 = 2,
        ARM64 = 3
    }

    public enum AccountCreationStatus_v1
    {
    }

    public enum LicenseStatus_v1
    {
    }

    public enum AccountStatus_v1
    {
    }

    public enum IPAddressType_v1
    {
    }

    public enum EmailDeliveryProblemsReportProbableDiagnosis_v1
    {
    }
}

namespace Obvilin.Stug.SlaveContainer
{
    public enum ContainerLicenseStatus
    {
        /// <summary>
        /// Members without values count up from zero, so NoValidLicense is 0 and
        /// LicenseComputerIsBlocked is 3.
        /// </summary>
        NoValidLicense,
        LicenseGracePeriod,
        LicenseIsOK,
        LicenseComputerIsBlocked
    }
}
