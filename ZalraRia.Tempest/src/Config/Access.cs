namespace ZalraRia.Tempest.Config
{
    /// <summary>
    /// Where this client stands, from facts only runtime wiring can know.
    /// </summary>
    public readonly struct SessionFacts
    {
        public SessionFacts(SessionKind kind, ServerKind server, bool admin)
        {
            Kind = kind;
            Server = server;
            Admin = admin;
        }

        public SessionKind Kind { get; }
        public ServerKind Server { get; }
        public bool Admin { get; }

        /// <summary>
        /// The single-player player and the host both count; only a remote client is refused by
        /// server kind.
        /// </summary>
        public bool IsAuthority => Kind != SessionKind.RemoteClient;

        /// <summary>
        /// Solo is its own host and already answered.
        /// </summary>
        public static SessionFacts SinglePlayer { get; } = new SessionFacts(SessionKind.SinglePlayer, ServerKind.Tempest, admin: true);
    }

    /// <summary>
    /// Who decides a setting, from the scope and the facts. AuthorityPending is transient:
    /// waiting for detection to commit, never published as a reason, never a stored verdict.
    /// </summary>
    public static class SettingAccess
    {
        public static BlockReason Decide(SettingScope scope, SessionFacts facts)
        {
            // Local settings never depend on the server, and the authority decides all of its own.
            if (facts.IsAuthority || scope == SettingScope.Local)
            {
                return BlockReason.None;
            }
            switch (facts.Server)
            {
                case ServerKind.Unknown:
                    // The server kind is not yet known; the caller waits instead of reporting a
                    // block.
                    return BlockReason.AuthorityPending;

                case ServerKind.Vanilla:
                    return BlockReason.VanillaServer;

                case ServerKind.CrucibleWithoutTempest:
                    return BlockReason.ProductDisabled;
            }
            // Admin rights count only once the server is known to run this product.
            if (facts.Admin)
            {
                return BlockReason.None;
            }
            // A non-admin is told cheats need an admin, and that other shared settings come from
            // the server.
            return scope == SettingScope.Cheat ? BlockReason.NotAdmin : BlockReason.SetByServer;
        }

        /// <summary>
        /// A remote client locks cheats until the server is known to run this product.
        /// </summary>
        public static bool CheatLocked(SessionFacts facts) => !facts.IsAuthority && facts.Server != ServerKind.Tempest;
    }
}
