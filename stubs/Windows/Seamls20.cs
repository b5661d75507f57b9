// Stand-in for the seamless windowing engine (seamls20.dll) that IcaSession asks to verify itself before a seamless
// session. No seamless engine is installed on Linux: the verification answers ERROR_MOD_NOT_FOUND.
namespace Obrotro.Portica.Interop
{
    internal static class Seamls20
    {
        private const uint ERROR_MOD_NOT_FOUND = 126;

        public static uint TWIVerifyBasicFunctionality()
        {
            return ERROR_MOD_NOT_FOUND;
        }
    }
}
