using System.Runtime.InteropServices;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Sequential layout with 4-byte packing and BStr strings lets native code fill the identifier
    /// and the class and method names.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct function_name_info_t
    {
        public double FunctionId;
        [MarshalAs(UnmanagedType.BStr)]
        public string ClassName;
        [MarshalAs(UnmanagedType.BStr)]
        public string MethodName;
    }
}
