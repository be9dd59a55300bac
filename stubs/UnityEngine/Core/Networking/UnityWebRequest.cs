// Stand-in for Unity's UnityEngine.Networking (the plug-in only imports the namespace): a request that never
// reaches a network.
namespace UnityEngine.Networking
{
    public class UnityWebRequest : System.IDisposable
    {
        public string url { get; set; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest { url = uri };
        public void Dispose() { }
    }
}
