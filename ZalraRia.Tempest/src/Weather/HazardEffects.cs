/*
 * Hazard bit flags: Shock is 1, Burning 2, both together 3.
 */
using System;

namespace ZalraRia.Tempest.Weather;

[Flags]
public enum HazardEffects
{
    None = 0,
    Shock = 1 << 0,
    Burning = 1 << 1,
}
