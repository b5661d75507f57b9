namespace IcaCdeStressAssembly.CDE
{
    /// <summary>
    /// The stress-test assembly's name for the user session checkpoints (files import IcaCdeStressAssembly);
    /// they are the same checkpoints as CDE.IcaStressEvent's.
    /// </summary>
    internal static class IcaStressEvent
    {
        public static void Cde_ShellLaunchComplete(uint sessionId) { global::CDE.IcaStressEvent.Cde_ShellLaunchComplete(sessionId); }

        public static void Cde_CalculateRSOP(uint sessionId) { global::CDE.IcaStressEvent.Cde_CalculateRSOP(sessionId); }

        public static void Cde_CalculateRSOPComplete(uint sessionId) { global::CDE.IcaStressEvent.Cde_CalculateRSOPComplete(sessionId); }
    }
}
