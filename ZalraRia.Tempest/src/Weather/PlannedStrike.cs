using System.Linq;

namespace ZalraRia.Tempest.Weather
{
    // One lightning bolt, as offsets from the player: where it should
    // land (metres) and when.
    public readonly struct PlannedStrike
    {
        /// <summary>
        /// X and Z are offsets from the player in metres. Plan adds the player's position to them
        /// before sending.
        /// </summary>
        public PlannedStrike(double second, float x, float z, double time)
        {
            Second = second;
            X = x;
            Z = z;
            Time = time;
        }

        public double Second { get; }
        public float X { get; }
        public float Z { get; }
        public double Time { get; }
    }
}
