using System;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Arguments of a ProxyMethodEvent.
    /// </summary>
    public class ProxyMethodEventArgs : EventArgs
    {
    }
}
