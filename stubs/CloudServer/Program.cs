// Stand-in for the SiriusCAD cloud web service, not the real service: entry point of the stand-in server.

namespace CloudServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            ServerApp.Create(args).Run();
        }
    }
}
