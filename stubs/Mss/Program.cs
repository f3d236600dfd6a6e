// Stand-in for the MSS service: starts MssServer on the address given as the first argument, or on
// the "Urls" of appsettings.json.
namespace MssStub
{
    public class Program
    {
        public static void Main(string[] args) => MssServer.Build(args.Length > 0 ? args[0] : null).Run();
    }
}
