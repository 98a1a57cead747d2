namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// A delegate to be used when assigning event handlers to proxy events
    /// </summary>
    /// <param name="sender">The object that raised the event</param>
    /// <param name="e">Arguments sent with the event</param>
    public delegate void ProxyMethodEvent(object sender, ProxyMethodEventArgs e);
}
