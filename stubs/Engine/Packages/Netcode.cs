// Stand-in for Unity's Unity.Netcode.NetworkBehaviour: a MonoBehaviour with its ownership and server flags
// (the game's stand-in sets them) and the RPC execution stage that generated RPC wrappers set around a body.
namespace Unity.Netcode
{
    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        internal enum __RpcExecStage { None = 0, Execute = 2 }

        internal __RpcExecStage __rpc_exec_stage;

        public bool IsOwner { get; internal set; }
        public bool IsServer { get; internal set; }
    }
}
