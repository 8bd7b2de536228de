/*
 * Names chassis kinds with explicit values that run without gaps from Other = 1 to SealedCasePC =
 * 24. No member is 0, so a default ChassisTypes value matches no named member.
 */
using System.Management;
using System.Net.NetworkInformation;

namespace ValteTra.Helper
{
    public enum ChassisTypes
    {
        Other = 1,
        Unknown = 2,
        Desktop = 3,
        LowProfileDesktop = 4,
        PizzaBox = 5,
        MiniTower = 6,
        Tower = 7,
        Portable = 8,
        Laptop = 9,
        Notebook = 10,
        Handheld = 11,
        DockingStation = 12,
        AllInOne = 13,
        SubNotebook = 14,
        SpaceSaving = 15,
        LunchBox = 16,
        MainSystemChassis = 17,
        ExpansionChassis = 18,
        SubChassis = 19,
        BusExpansionChassis = 20,
        PeripheralChassis = 21,
        StorageChassis = 22,
        RackMountChassis = 23,
        SealedCasePC = 24
    }
}
