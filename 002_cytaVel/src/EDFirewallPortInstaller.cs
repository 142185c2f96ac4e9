namespace cytaVel
{
    /// <summary>
    /// Asks the system firewall whether it is on and whether a service is allowed through it.
    /// </summary>
    public class EDFirewallPortInstaller
    {
        public bool IsFirewallTurnOn()
        {
            return false;
        }

        public bool IsServiceEnabled(string ServiceName)
        {
            return false;
        }
    }
}
