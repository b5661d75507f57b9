// Stand-in for the NTSTATUS values of ntdll/kernel32 (the target of the `NtStatus` using-alias in a Win7MainFsm piece).
namespace Obrotro.Utils.Kernel32
{
    public enum NtStatus : uint
    {
        Success = 0x00000000,
        Pending = 0x00000103,
        Unsuccessful = 0xC0000001,
        NotImplemented = 0xC0000002,
        InvalidHandle = 0xC0000008,
        InvalidParameter = 0xC000000D,
        AccessDenied = 0xC0000022,
        BufferTooSmall = 0xC0000023,
        NotSupported = 0xC00000BB
    }
}
