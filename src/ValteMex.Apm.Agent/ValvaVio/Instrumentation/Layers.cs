/*
 * Enumerates four instrumented layer kinds, numbered 0 to 3.
 */
namespace ValvaVio.Instrumentation
{
    public enum Layers
    {
        ADO_NET = 0,
        HttpWebRequest = 1,
        HttpClient = 2,
        MVC = 3
    }
}
