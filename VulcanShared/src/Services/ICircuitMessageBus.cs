/*
 * Publishes CircuitMessage values to OnMessage subscribers. The string overloads take a message
 * type with an optional payload, window id and source.
 */
using System;

namespace VulcanShared.Services;

public interface ICircuitMessageBus
{
    event EventHandler<CircuitMessage> OnMessage;
    int SubscriberCount { get; }
    void Publish(CircuitMessage message);
    void Publish(string messageType, string payload = null);
    void Publish(string messageType, string payload, int windowId = 0, CircuitMessageSource source = CircuitMessageSource.Unknown);
}
