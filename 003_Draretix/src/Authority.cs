namespace Draretix
{
    /// <summary>
    /// Host, port and whether the traffic to it is secure.
    /// </summary>
    public class Authority
    {
        public Authority()
        {
            HostName = string.Empty;
        }

        public Authority(string hostName, int port, bool secure)
        {
            HostName = hostName;
            Port = port;
            Secure = secure;
        }

        public string HostName { get; set; }

        public int Port { get; set; }

        public bool Secure { get; set; }

        public override string ToString()
        {
            return $"{HostName}:{Port}";
        }
    }
}
