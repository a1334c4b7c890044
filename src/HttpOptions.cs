namespace CyleNia.ServerConnection
{
    /// <summary>
    /// What the HTTP and web socket connections need: where to start, and whom to tell.
    /// </summary>
    public struct HttpOptions
    {
        public string InitialUrl;
        public ConnectionCallbacks ConnectionCallbacks;
    }
}
