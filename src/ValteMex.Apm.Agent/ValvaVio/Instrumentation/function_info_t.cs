/*
 * Holds one function identifier, stored as a double, as RequestSnapshot returns it.
 */
namespace ValvaVio.Instrumentation
{
    public struct function_info_t
    {
        public double FunctionId;
    }
}
