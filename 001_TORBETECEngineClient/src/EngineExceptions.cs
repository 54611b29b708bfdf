using System;
using System.Collections.Generic;
using TORBETEC.Engine.Client.Protocol;

namespace TORBETEC.Engine.Client;

/// <summary>The engine answered a call with an error.</summary>
public sealed class EngineCallException : Exception
{
    public EngineCallException(string method, EngineError error)
        : base(error.Message)
    {
        Method = method;
        Error = error;
    }

    public string Method { get; }

    public EngineError Error { get; }
}

/// <summary>The engine process exited or its pipe closed, so the call cannot be answered.</summary>
public sealed class EngineGoneException : Exception
{
    public EngineGoneException(string message, Exception inner = null)
        : base(message, inner)
    {
    }
}

/// <summary>The engine could not be started or did not answer its handshake.</summary>
public sealed class EngineStartException : Exception
{
    public EngineStartException(string message, IReadOnlyList<string> standardError, Exception inner = null)
        : base(message, inner)
    {
        StandardError = standardError ?? Array.Empty<string>();
    }

    /// <summary>The engine's last standard-error lines, oldest first.</summary>
    public IReadOnlyList<string> StandardError { get; }
}

/// <summary>The engine sent a message that does not follow the protocol.</summary>
public sealed class EngineProtocolException : Exception
{
    public EngineProtocolException(string message, Exception inner = null)
        : base(message, inner)
    {
    }
}
