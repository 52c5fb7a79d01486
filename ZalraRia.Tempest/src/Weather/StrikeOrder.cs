using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalraRia.Tempest.Events;

namespace ZalraRia.Tempest.Weather
{
    public static class StrikeTargets
    {
        /// <summary>
        /// Targets not named here, such as the ground, are always allowed.
        /// </summary>
        public static bool Allow(StrikeEffects effects, StrikeTarget target)
        {
            switch (target)
            {
                case StrikeTarget.Player: return (effects & StrikeEffects.HurtsPlayers) != 0;
                case StrikeTarget.Tree: return (effects & StrikeEffects.HitsTrees) != 0;
                // A player's own building must never lose a corner to a
                // strike.
                case StrikeTarget.Piece: return false;
                default: return true;
            }
        }

        // What the weather itself settles for a strike: rain keeps it
        // from starting fires.
        public static StrikeEffects InWeather(StrikeEffects effects, bool raining)
        {
            return raining ? effects & ~StrikeEffects.StartsFires : effects;
        }

        public static (float Damage, float Fire) Damage(float damage, StrikeEffects effects)
        {
            if (float.IsNaN(damage) || damage <= 0) return (0, 0);
            if ((effects & StrikeEffects.StartsFires) == 0) return (damage, 0);
            return (damage / 2, damage / 2);
        }

        /// <summary>
        /// Only trees (when the strike hits trees) and Other can catch fire. Players and pieces
        /// never do.
        /// </summary>
        public static bool CanIgnite(StrikeEffects effects, StrikeTarget target, bool insideWard, bool insideShield)
        {
            if ((effects & StrikeEffects.StartsFires) == 0 || insideWard || insideShield) return false;
            if (target == StrikeTarget.Tree) return (effects & StrikeEffects.HitsTrees) != 0;
            return target == StrikeTarget.Other;
        }

        public static StrikeEffects Effects(bool hurtsPlayers, bool startsFires, bool hitsTrees)
        {
            return (hurtsPlayers ? StrikeEffects.HurtsPlayers : 0)
                | (startsFires ? StrikeEffects.StartsFires : 0)
                | (hitsTrees ? StrikeEffects.HitsTrees : 0);
        }
    }

    // One lightning order, as the server sends it.
    //
    // Encoded as its own RPC's one text parameter:
    //
    //   s1;serial;playerId;time;x;z;damage;effects
    //
    // Every number prints the shortest string that reads back to the same
    // bits, in the invariant culture.
    public readonly struct StrikeOrder : IEquatable<StrikeOrder>
    {
        public const string Prefix = "s1";
        public const int MaximumLength = 256;
        public const float MaximumCoordinate = 100000;
        public const float MaximumDamage = 200;
        /// <summary>
        /// This upper bound on the time field keeps decoded times finite and positive.
        /// </summary>
        const double MaximumTime = 1e12;
        const int FieldCount = 8;

        public StrikeOrder(int serial, long playerId, double time, float x, float z, float damage, StrikeEffects effects)
        {
            Serial = serial;
            PlayerId = playerId;
            Time = time;
            X = x;
            Z = z;
            Damage = damage;
            Effects = effects;
        }

        public int Serial { get; }
        public long PlayerId { get; }
        public double Time { get; }
        public float X { get; }
        public float Z { get; }
        public float Damage { get; }
        public StrikeEffects Effects { get; }

        // Event serial, player and time of the strike.
        public string Id
        {
            get
            {
                return Serial.ToString(CultureInfo.InvariantCulture) + ":" + PlayerId.ToString(CultureInfo.InvariantCulture)
                    + ":" + Num(Time);
            }
        }

        public string Encode()
        {
            return string.Join(";", new[]
            {
                Prefix,
                Serial.ToString(CultureInfo.InvariantCulture),
                PlayerId.ToString(CultureInfo.InvariantCulture),
                Num(Time), Num(X), Num(Z), Num(Damage),
                ((int)Effects).ToString(CultureInfo.InvariantCulture),
            });
        }

        // Invariant-culture decimals the shortest way, lowercased.
        static string Num(double v) { return v.ToString("R", CultureInfo.InvariantCulture).ToLowerInvariant(); }
        /// <summary>
        /// Lowercasing makes the exponent print as "e", so equal values always encode, and
        /// therefore identify, identically.
        /// </summary>
        static string Num(float v) { return v.ToString("R", CultureInfo.InvariantCulture).ToLowerInvariant(); }

        // False for anything that does not read back as one well-formed
        // order within bounds.
        public static bool TryDecode(string text, out StrikeOrder order)
        {
            order = default;
            // The 256 length limit is checked before splitting, so an oversized message costs no
            // parsing.
            if (string.IsNullOrEmpty(text) || text.Length > MaximumLength) return false;
            var fields = text.Split(';');
            if (fields.Length != FieldCount || fields[0] != Prefix) return false;
            var culture = CultureInfo.InvariantCulture;
            int serial, effects;
            long playerId;
            double time;
            float x, z, damage;
            // Serial must be positive and the player id non-zero. Serial 0 and player 0 are
            // reserved for "none".
            if (!int.TryParse(fields[1], NumberStyles.AllowLeadingSign, culture, out serial) || serial <= 0) return false;
            if (!long.TryParse(fields[2], NumberStyles.AllowLeadingSign, culture, out playerId)
                || playerId == 0) return false;
            if (!double.TryParse(fields[3], NumberStyles.Float, culture, out time)
                || !Finite(time) || time < 0 || time > MaximumTime) return false;
            if (!float.TryParse(fields[4], NumberStyles.Float, culture, out x) || !Finite(x)
                || Math.Abs(x) > MaximumCoordinate) return false;
            if (!float.TryParse(fields[5], NumberStyles.Float, culture, out z) || !Finite(z)
                || Math.Abs(z) > MaximumCoordinate) return false;
            if (!float.TryParse(fields[6], NumberStyles.Float, culture, out damage) || !Finite(damage)
                || damage < 0 || damage > MaximumDamage) return false;
            // Effects holds only the three flag bits, so values from 0 to 7 are accepted.
            if (!int.TryParse(fields[7], NumberStyles.AllowLeadingSign, culture, out effects)
                || effects < 0 || effects > 7) return false;
            order = new StrikeOrder(serial, playerId, time, x, z, damage, (StrikeEffects)effects);
            return true;
        }

        static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

        public bool Equals(StrikeOrder other)
        {
            return Serial == other.Serial && PlayerId == other.PlayerId && Time.Equals(other.Time)
                && X.Equals(other.X) && Z.Equals(other.Z) && Damage.Equals(other.Damage) && Effects == other.Effects;
        }

        public override bool Equals(object obj) { return obj is StrikeOrder order && Equals(order); }

        /// <summary>
        /// X, Z and Damage are left out of the hash. That is allowed because equal orders still
        /// hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hash = Serial;
                hash = (hash * 397) ^ PlayerId.GetHashCode();
                hash = (hash * 397) ^ Time.GetHashCode();
                return (hash * 397) ^ (int)Effects;
            }
        }

        public override string ToString() { return Encode(); }
    }

    // Turns planned lightning seconds into concrete online strikes - the
    // server's half of an online storm - and judges them on the client.
    public static class StrikeOrders
    {
        // How far an order's time may lie from the client's clock.
        public const double AcceptWindowSeconds = 10;

        public const double TelegraphSeconds = 1;

        /// <summary>
        /// Orders that land beyond the coordinate bound, or where spared says yes, are dropped and
        /// never clamped. Damage is clamped to 0 to 200, with NaN treated as 0.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<StrikeOrder> Plan(
            TempestEvent e, long playerId, float playerX, float playerZ, int perMinute, float damage,
            StrikeEffects effects, double from, double to, Func<float, float, bool> spared)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            if (spared == null) throw new ArgumentNullException(nameof(spared));
            var boundedDamage = float.IsNaN(damage) ? 0 : Math.Max(0f, Math.Min(StrikeOrder.MaximumDamage, damage));
            var orders = new System.Collections.Generic.List<StrikeOrder>();
            foreach (var strike in StrikePlanner.Due(e, playerId, perMinute, from, to))
            {
                var x = playerX + strike.X;
                var z = playerZ + strike.Z;
                if (Math.Abs(x) > StrikeOrder.MaximumCoordinate || Math.Abs(z) > StrikeOrder.MaximumCoordinate) continue;
                if (spared(x, z)) continue;
                orders.Add(new StrikeOrder(e.Serial, playerId, strike.Time, x, z, boundedDamage, effects));
            }
            return orders;
        }

        // The client's verdict on one strike message: it must be for the
        // local player, for the event running here, inside its active
        // window and roughly current.
        public static StrikeVerdict Accept(StrikeOrder order, TempestEvent current,
            long localPlayerId, double now, bool forced)
        {
            // The checks run in a fixed order so the verdict names the first reason to reject.
            if (order.PlayerId != localPlayerId) return StrikeVerdict.OtherPlayer;
            if (current == null) return StrikeVerdict.NoEvent;
            if (current.Serial != order.Serial) return StrikeVerdict.OtherEvent;
            // A non-lightning event's message is hostile whatever its
            // fields say.
            if (!EventKinds.Strikes(current.Kind)
                || order.Time < current.ActiveStart - 1
                || order.Time >= current.ClearingStart) return StrikeVerdict.NotActive;
            // For example, with the window at 10, an order for time 100 is accepted from now=90 to
            // now=110.
            if (Math.Abs(now - order.Time) > AcceptWindowSeconds) return StrikeVerdict.Stale;
            if (now < current.ActiveStart || now >= current.ClearingStart)
                return StrikeVerdict.NotActive;
            if (forced) return StrikeVerdict.Forced;
            return StrikeVerdict.Accepted;
        }
    }

    // A peer can receive one strike by more than one path, in no promised
    // order: the first admission of an identifier is the only one.
    // Bounded so it cannot grow with the number of strikes ever fired.
    public sealed class StrikeLedger
    {
        private readonly int capacity;
        private readonly System.Collections.Generic.Queue<string> order = new System.Collections.Generic.Queue<string>();
        private readonly System.Collections.Generic.HashSet<string> seen =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

        public StrikeLedger(int capacity)
        {
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
            this.capacity = capacity;
        }

        public int Count { get { return seen.Count; } }

        /// <summary>
        /// This returns true once per identifier while the identifier is remembered. A null id
        /// never admits. When the ledger is full, the oldest id is forgotten and could be admitted
        /// again.
        /// </summary>
        public bool Admit(string id)
        {
            if (id == null || seen.Contains(id)) return false;
            if (order.Count >= capacity) seen.Remove(order.Dequeue());
            order.Enqueue(id);
            seen.Add(id);
            return true;
        }

        public void Clear()
        {
            order.Clear();
            seen.Clear();
        }
    }
}
