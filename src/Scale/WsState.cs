/*
 * Connection states that the websocket client reports to PrintToolService.
 */
namespace ScaleTool.Scale
{
    public enum WsState
    {
        Connected = 0,
        Reconnecting = 1,
        Disconnected = 2
    }
}
