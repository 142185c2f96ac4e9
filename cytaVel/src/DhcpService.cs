namespace cytaVel
{
    /// <summary>
    /// Held by EDDeviceList; the program calls none of its members.
    /// </summary>
    public class DhcpService
    {
    }
}
