namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// HDX adaptive transport (ICA over UDP) policy (ICAPolicies HDXAdaptiveTransport).
    /// Its numbers are HDX_OVER_UDP's: BrokerAgentFacade casts one to the other.
    /// </summary>
    public enum HdxDataTransportEnum
    {
        Disabled = 0,
        DiagnosticMode = 1,
        Preferred = 2,
    }
}
