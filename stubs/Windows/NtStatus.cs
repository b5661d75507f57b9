// Stand-in for the NTSTATUS values of ntdll/kernel32 (the target of the `NtStatus` using-alias in a Win7MainFsm piece).
namespace Obrotro.Utils.Kernel32
{
    public enum NtStatus : uint
    {
    }
}
