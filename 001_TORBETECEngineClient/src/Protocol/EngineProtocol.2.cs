/*
 * Holds the protocol version number and the three message type strings as shared constants.
 */
namespace TORBETEC.Engine.Client.Protocol;

public static class EngineProtocol
{
    public const int Version = 1;

    public const string TypeRequest = "request";

    public const string TypeResponse = "response";

    public const string TypeEvent = "event";
}
