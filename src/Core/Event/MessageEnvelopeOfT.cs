/*
 * Envelope for a reference-type message; it adds no members to its base.
 */
namespace BuildingBlocks.Core.Event;

public class MessageEnvelope<T> : MessageEnvelope where T : class;
