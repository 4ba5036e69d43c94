/*
 * Readies the Documentation iterator type for interop once: reading Initialized first runs Init,
 * which hands pointers to get_Current and GetMany to InitRcwHelper, and EnsureInitialized simply
 * returns that flag.
 */
namespace WinRT.GenericTypeInstantiations
{
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal static partial class Windows_Foundation_Collections_IIterator_1_Microsoft_Management_Deployment_Documentation
    {
        public static bool EnsureInitialized() { return Initialized; }

        private static unsafe bool Init()
        {
            global::ABI.System.Collections.Generic.IEnumeratorMethods<global::Microsoft.Management.Deployment.Documentation, nint>.InitRcwHelper(&get_Current, &GetMany);
            return true;
        }

        private static bool Initialized { get; } = Init();
    }
}
