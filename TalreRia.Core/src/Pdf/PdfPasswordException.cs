/*
 * Sealed exception type that carries only a message string.
 */
using System;

namespace TalreRia.Core.Pdf;

internal sealed class PdfPasswordException : Exception
{
    public PdfPasswordException(string message) : base(message) { }
}
