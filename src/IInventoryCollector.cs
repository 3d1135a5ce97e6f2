namespace VelroNo.Agent;

using System;

/// <summary>
/// Collects an inventory snapshot of this device.
/// </summary>
internal interface IInventoryCollector
{
    /// <summary>
    /// Gathers a point-in-time inventory report.
    /// </summary>
    InventoryReport Collect(Guid deviceId, int intervalMinutes);
}
