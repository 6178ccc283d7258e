/*
 * Exception carrying only a message; handlers catching InvalidOperationException also catch this
 * one.
 */
using System;

namespace TrailApp.Services;

public sealed class ProcessEditException : InvalidOperationException
{
    public ProcessEditException(string message) : base(message)
    {
    }
}
