/*
 * Holds one subnode list entry: a node id and two block ids.
 */
namespace Ixsazo.Mail.Ltp;

public record struct SubnodeEntry(uint Nid, ulong BidData, ulong BidSub);
