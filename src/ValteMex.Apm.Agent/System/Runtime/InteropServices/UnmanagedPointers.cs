namespace System.Runtime.InteropServices
{
    using System;

    /// <summary>
    /// Allocate and release unmanaged memory for array of strings.
    /// </summary>
    /// <remarks>
    /// The managed class <code>StringArray</code> will allocate and release unmanaged memory.
    /// If can also be used directly to allocate and release unmanaged resources.
    /// </remarks>
    internal class UnmanagedPointers {

        /// <summary>
        /// Create array of native pointers (C++ types char** or char* p[]) where each element is a 'strdup' copy of the strings supplied.
        /// This method should not be used on .NET strings (<code>System.String</code>) that are pinned; this method is intended for
        /// non-GC heap allocated unmanaged resources.
        /// </summary>
        /// <remarks>
        /// If the parameter values is null, or an empty array is supplied, it will return an
        /// empty array.
        /// </remarks>
        public static IntPtr[] Allocate(string[] values) {
            if ((values == null) || (values.Length == 0)) {
                return new IntPtr[0];
            }
            IntPtr[] result = new IntPtr[values.Length];

            for (int i = 0; i < result.Length; ++i) {
                // for future flexibility, used the MULTI-BYTE version of memory allocation
                // instead of standard 'strdup'.  If ignoring returned value, no side-effect
                result[i] = Marshal.StringToCoTaskMemAnsi(values[i]);
            }
            return result;
        }

        /// <summary>
        /// Release unmanaged pointers, typically use to free unmanaged strings allocated.
        /// This will never throw an exception
        /// </summary>
        public static void Release(IntPtr[] pointers) {
            // ignore all errors releasing
            try {
                foreach (IntPtr ptr in pointers) {
                    // for future flexibility, used the CoTaskMem version
                    //      this needs to match what was used to allocate.
                    Marshal.FreeCoTaskMem(ptr);
                }
            } catch (Exception ) {
                // no op
            }
        }
    }
}
