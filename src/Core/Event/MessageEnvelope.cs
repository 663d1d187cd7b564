/*
 * Non-generic base without members, so envelopes of every T share one type.
 */
namespace BuildingBlocks.Core.Event;

public class MessageEnvelope;
