namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Display mode degrade preference (GraphicsPolicies DisplayDegradePolicy).
    /// </summary>
    public enum EnumDisplayDegrade
    {
        Speed = 0,
        Quality = 1,
    }
}
