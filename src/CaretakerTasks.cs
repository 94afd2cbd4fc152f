/*
 * Bit flags for six caretaker duties; the values combine with bitwise OR, and All sets every one.
 */
using System;

namespace Hearthfolk;

[Flags]
internal enum CaretakerTasks
{
    None = 0,
    RepairStructures = 1 << 0,
    SortStorage = 1 << 1,
    FuelFires = 1 << 2,
    FuelMachines = 1 << 3,
    LoadMachines = 1 << 4,
    CollectOutputs = 1 << 5,
    All = RepairStructures | SortStorage | FuelFires | FuelMachines | LoadMachines | CollectOutputs,
}
