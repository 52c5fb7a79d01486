/*
 * One enum naming three modules: Events, Filter and Override.
 */
namespace ZalraRia.Tempest.Integration;

using Events;
using Weather;

public enum TempestModule { Events, Filter, Override }
