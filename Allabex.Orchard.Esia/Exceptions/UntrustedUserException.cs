/*
 * Exception type that carries only a message and adds no data of its own.
 */
using System;

namespace Allabex.Orchard.Esia.Exceptions;

public class UntrustedUserException : Exception
{
    public UntrustedUserException(string message) : base(message)
    {
    }
}
