namespace cytaVel
{
    /// <summary>
    /// Listens for the crash reports devices send and raises OnAssertMessage for each.
    /// </summary>
    public class AssertMessageMonitor
    {
        public delegate void OnAssertMessageHandler(string IPAddress, string MacAddress, string Message);

        public event OnAssertMessageHandler OnAssertMessage;

        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}
