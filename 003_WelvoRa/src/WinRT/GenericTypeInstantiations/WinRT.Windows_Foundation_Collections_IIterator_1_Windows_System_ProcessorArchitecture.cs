/*
 * Readies the ProcessorArchitecture iterator type for interop once via Init and the Initialized
 * flag. Here both type arguments are ProcessorArchitecture, where the other iterator registrations
 * pass nint as the second.
 */
namespace WinRT.GenericTypeInstantiations
{
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal static partial class Windows_Foundation_Collections_IIterator_1_Windows_System_ProcessorArchitecture
    {
        public static bool EnsureInitialized() { return Initialized; }

        private static unsafe bool Init()
        {
            global::ABI.System.Collections.Generic.IEnumeratorMethods<global::Windows.System.ProcessorArchitecture, global::Windows.System.ProcessorArchitecture>.InitRcwHelper(&get_Current, &GetMany);
            return true;
        }

        private static bool Initialized { get; } = Init();
    }
}
