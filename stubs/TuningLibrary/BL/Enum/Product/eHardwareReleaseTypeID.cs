// Stand-in written for the device manager: replaces the maker's TuningLibrary, which is not available.
namespace TuningLibrary.BL.Enum.Product.ProductV4
{
    /// <summary>
    /// The hardware releases of a V4 controller, by the ID that its product info reports.
    /// </summary>
    public enum eHardwareReleaseTypeID
    {
        VehicleExportDiagnostics = 3,
        MotorcycleMarineDiagnostics = 4,
        PowerUnitMultiCore = 5,
        PowerUnitAndSupervisor = 6,
        ExportRepairKit = 7,
        PowerUnitTester = 8,
        EaziGo = 9,
        PreBoot = 10,
        OnRoadMalaysia = 11,
        OnRoadBurmaAbove2006 = 12,
        OnRoadThailandAbove2006 = 13,
        NexeoDiagnosticsOnly = 14,
        VehicleDiagnosticKit = 15,
        DeviceCloner = 16,
        MGLUDiagnosticsOnly = 17,
        PowerMonitor = 18,
        ExportRepairKitHM02 = 19,
        ExportRepairKitHM03 = 20,
        MGLUThailand = 21,
        MGLUBurma = 22,
        VG43EXP = 24,
        OnRoadGlobal = 25,
        MGLUGlobal = 26,
        SteeringMonitor = 30,
        BushCare = 40
    }
}
