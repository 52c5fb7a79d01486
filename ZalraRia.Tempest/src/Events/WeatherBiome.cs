/*
 * Biome bit flags combined by OR; no member takes bit seven, so Ocean is 256.
 */
using System;

namespace ZalraRia.Tempest.Events;

[Flags]
public enum WeatherBiome
{
    None = 0,
    Meadows = 1 << 0,
    Swamp = 1 << 1,
    Mountain = 1 << 2,
    BlackForest = 1 << 3,
    Plains = 1 << 4,
    AshLands = 1 << 5,
    DeepNorth = 1 << 6,
    Ocean = 1 << 8,
    Mistlands = 1 << 9,
}
