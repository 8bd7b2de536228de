/*
 * Machine classification enums: the first two mirror the numeric values of the WMI properties
 * named in their summaries, and MachineType is a separate, coarser set without explicit values.
 */
namespace ValteTra.Helper
{
    /// <summary>Win32_ComputerSystem.PCSystemType values.</summary>
    public enum PCSystemType
    {
        Unspecified = 0,
        Desktop = 1,
        Mobile = 2,
        Workstation = 3,
        EnterpriseServer = 4,
        SOHOServer = 5,
        AppliancePC = 6,
        PerformanceServer = 7,
        /// <summary>
        /// Maximum marks the top of the WMI value range and is not a machine kind.
        /// </summary>
        Maximum = 8
    }

    /// <summary>Win32_OperatingSystem.ProductType values.</summary>
    public enum ProductType
    {
        Workstation = 1,
        DomainController = 2,
        Server = 3
    }

    /// <summary>
    /// With no explicit values, Unknown is 0, so default(MachineType) is Unknown.
    /// </summary>
    public enum MachineType
    {
        Unknown,
        Desktop,
        Laptop,
        Server,
        VirtualMachine
    }
}
