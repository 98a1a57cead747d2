using System.Runtime.InteropServices;

namespace ValvaVio.Instrumentation
{
    // A function identifier.
    public struct function_info_t
    {
        public double FunctionId;
    }

    // A structure to record a "toEqual":{"FunctionId":58916149, "ClassName":"System.String", "MethodName":"System.String System.String.Format(System.String, System.Object, System.Object)"}},
    [StructLayout(LayoutKind.Sequential, Pack = 4)] // this is required b/c the pack size of the structure containing one of these (function_name_info_t_pair) does not equal their intended sizes
    public struct function_name_info_t
    {
        /// <summary>
        /// Field order and the BStr marshaling must match the native layout, since Sequential with
        /// Pack 4 fixes each offset.
        /// </summary>
        public double FunctionId;
        [MarshalAs(UnmanagedType.BStr)] 
        public string  ClassName;
        [MarshalAs(UnmanagedType.BStr)]
        public string  MethodName;

    };
}
