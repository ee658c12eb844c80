// Stand-in for the game's enemies and hazards: EnemyAI (and BlobAI), the enemy's touch collider
// (EnemyAICollisionDetect), Turret, Landmine and SteamValveHazard. Each hurts the player it reaches, which is the
// game's part the plug-in follows.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class EnemyAI : NetworkBehaviour
{
    public SkinnedMeshRenderer[] skinnedMeshRenderers = new SkinnedMeshRenderer[0];
    public MeshRenderer[] meshRenderers = new MeshRenderer[0];
}

public class BlobAI : EnemyAI
{
    /// <summary>The blob's body touches a player and burns them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollideWithPlayer(PlayerControllerB player) => player.DamagePlayer(35, CauseOfDeath.Burning);
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    /// <summary>A player stands in the enemy's body: the enemy hits them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerStay(PlayerControllerB player) => player.DamagePlayer(30, CauseOfDeath.Mauling);
}

public class Turret : NetworkBehaviour
{
    public Transform aimPoint;
    float _cooldown;

    void Awake()
    {
        aimPoint = new GameObject("AimPoint").transform;
        aimPoint.SetParent(transform, false);
    }

    /// <summary>Fires at the local player within its range, once a second.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        _cooldown -= Time.deltaTime;
        if (local == null || local.isPlayerDead || _cooldown > 0f || Vector3.Distance(local.transform.position, transform.position) > 10f) return;
        _cooldown = 1f;
        local.DamagePlayer(20, CauseOfDeath.Gunshots);
    }
}

public class Landmine : NetworkBehaviour
{
    /// <summary>The mine explodes: players in its radius are hurt or killed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f)
    {
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local == null) return;
        float distance = Vector3.Distance(local.transform.position, explosionPosition);
        if (distance < killRange) local.KillPlayer(CauseOfDeath.Blast);
        else if (distance < damageRange) local.DamagePlayer(50, CauseOfDeath.Blast);
    }
}

public class SteamValveHazard : NetworkBehaviour
{
    public bool valveHasBurst, valveHasBeenRepaired;
    public Animator fogAnimator;
    public AudioSource valveAudio;

    void Awake()
    {
        fogAnimator = gameObject.AddComponent<Animator>();
        valveAudio = gameObject.AddComponent<AudioSource>();
    }

    /// <summary>A burst valve blows steam until it is repaired.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() => fogAnimator.SetBool("isSpraying", valveHasBurst && !valveHasBeenRepaired);
}
