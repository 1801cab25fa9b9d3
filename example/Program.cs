namespace ace.Example
{
    /// <summary>
    /// Plays the host for the libraries on the stand-ins in stubs/ and prints what comes back.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            CrmEngineExample.Run();
            DocumentListExample.Run();
        }
    }
}
