// Stand-in for Unity's Unity.Netcode.NetworkBehaviour: a MonoBehaviour carrying the RPC execution stage that
// the generated RPC wrappers set; the game's stand-in sets it around an RPC body it runs.
namespace Unity.Netcode
{
    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        internal enum __RpcExecStage { None = 0, Send = 1, Execute = 2 }

        internal __RpcExecStage __rpc_exec_stage;
    }
}
