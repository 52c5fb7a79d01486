/*
 * Three enums classifying the server, the session type and cheat categories.
 */
namespace ZalraRia.Tempest.Config;

public enum ServerKind { Unknown, Vanilla, CrucibleWithoutTempest, Tempest }
public enum SessionKind { SinglePlayer, Host, DedicatedServer, RemoteClient }
public enum CheatCategory { Personal, World }
