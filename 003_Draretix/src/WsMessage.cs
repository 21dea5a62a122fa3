namespace Draretix
{
    /// <summary>
    /// One websocket message of an upgraded exchange.
    /// </summary>
    public class WsMessage
    {
        public int Id { get; set; }

        public bool Sent { get; set; }

        public long Length { get; set; }
    }
}
