// Stand-in for the game's enemies: enemy kinds, the enemy base class, the colliders that pass
// hits on to it, and what can be hit. Plain behaviour.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool canDie = true;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public NavMeshAgent agent;
    public PlayerControllerB targetPlayer;

    // A spawned enemy is known to the round.
    public virtual void Start()
    {
        if (agent == null)
        {
            agent = GetComponentInChildren<NavMeshAgent>();
        }
        var round = RoundManager.Instance;
        if (round != null && !round.SpawnedEnemies.Contains(this))
        {
            round.SpawnedEnemies.Add(this);
        }
    }

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null,
        bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead)
        {
            return;
        }
        enemyHP -= force;
        if (enemyHP <= 0)
        {
            KillEnemyOnOwnerClient();
        }
    }

    // An enemy that can't die is only removed when overrideDestroy is set.
    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (isEnemyDead)
        {
            return;
        }
        if (overrideDestroy)
        {
            isEnemyDead = true;
            Destroy(gameObject);
            return;
        }
        if (enemyType != null && !enemyType.canDie)
        {
            return;
        }
        isEnemyDead = true;
    }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        targetPlayer = playerScript;
    }

    // The living, controlled local player this collider belongs to, or null.
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false,
        bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || inKillAnimation)
        {
            return null;
        }
        var player = other.gameObject.GetComponent<PlayerControllerB>();
        if (player == null || player.isPlayerDead || !player.isPlayerControlled)
        {
            return null;
        }
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local != null && player != local)
        {
            return null;
        }
        return player;
    }
}

public class SandSpiderAI : EnemyAI
{
}

// On an enemy's collider: hits on it go to the enemy.
public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;
    public bool onlyCollideWhenGrounded;
    public bool alwaysAllowHitting;

    bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
    {
        if (mainScript == null || mainScript.isEnemyDead)
        {
            return false;
        }
        mainScript.HitEnemyOnLocalClient(force, hitDirection, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}
