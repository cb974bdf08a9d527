// Stand-in for src/Interop/NativeMethods.cs (the Windows calls): keeping the machine awake during a
// rip means nothing here, so SetThreadExecutionState only returns.
namespace DorbeDor.Interop;

internal static class NativeMethods
{
    public static uint SetThreadExecutionState(uint flags) => 0;
}
