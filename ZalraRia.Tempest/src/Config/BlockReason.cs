/*
 * Enumerates block reasons; None, the first member, is the zero default.
 */
namespace ZalraRia.Tempest.Config;

public enum BlockReason
{
    None, SetByServer, VanillaServer, ProductDisabled, NotAdmin, AuthorityPending,
}
