namespace Daldevel.TcpSpy.Business
{
    public enum InspectorConnection
    {
        AllConnection,
        DetailledRequest
    }

    /// <summary>
    /// What a connection keeps of the bytes that pass: all of them, or none (only the counts).
    /// </summary>
    public enum KeepData
    {
        All,
        None
    }

    public enum LogType
    {
        Default
    }

    public enum ProfileType
    {
        WebSite,
        Custom
    }

    public enum RefreshMode
    {
        Default
    }

    public enum WebProfileType
    {
        Default
    }
}
