namespace Daldevel.TcpSpy.Manager
{
    /// <summary>
    /// Where in the relay an error happened.
    /// </summary>
    public enum ConnectionError
    {
        OpenedError,
        ReceptionSocketReceivingError,
        ReceptionSocketSendingError,
        SendSocketReceivingError,
        SendSocketSendingError,
        Exception
    }
}
