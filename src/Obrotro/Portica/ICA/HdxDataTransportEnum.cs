namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// HDX adaptive transport (ICA over UDP) policy (ICAPolicies HDXAdaptiveTransport).
    /// </summary>
    public enum HdxDataTransportEnum
    {
        Disabled = 0,
        Preferred = 1,
        DiagnosticMode = 2,
    }
}
