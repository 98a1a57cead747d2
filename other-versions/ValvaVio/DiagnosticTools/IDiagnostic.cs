/*
 * Contract for a diagnostic run: a connection test, a server-warning query and disposal.
 */
using System;
using ValvaVio.Instrumentation;
using ValvaVio.Utils;
namespace ValvaVio.DiagnosticTools
{
    public interface IDiagnostic : IDisposable
    {
        ValvaVioServerResponse Connect(int timeout, ref string warning);
        bool GetServerWarning(ref string message);

    }
}
