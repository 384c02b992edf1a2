// Stand-in for Netcode's Unity.Netcode.Components namespace. The project imports it (PullCrank) but calls nothing in it;
// this one type is here so that the namespace exists.
namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour { }
}
