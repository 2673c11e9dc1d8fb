// Stand-in for the game's FreezeBomb (global namespace): a thrown bomb that flies on its
// rigidbody, sweeps its path each physics step for a hit and explodes there, freezing the
// players in range. Plain values; no physics engine. Kept in one file: the plug-in patches the
// compiled name of the CheckCollision local function, which depends on the member order here.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class FreezeBomb : Mirror.NetworkBehaviour
{
    private PlayerInfo shooter;
    private Vector3 previousPosition;
    private float collisionRadius;
    private float distanceTravelled;
    private Collider shootCollider;
    private Rigidbody body;
    private bool exploded;
    public float radius = 0.3f;
    public float maxDistance = 80f;
    public float freezeRadius = 3f;
    public float stepTime = 0.02f;
    /// <summary>The players frozen by the explosion.</summary>
    public List<PlayerInfo> frozen = new List<PlayerInfo>();
    public Vector3 explodedAt;

    public PlayerInfo Networkshooter { get => shooter; set => shooter = value; }
    public bool Exploded => exploded;

    void Awake() => body = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();

    /// <summary>Starts the flight from the shooter's throw.</summary>
    public void ServerInitialize(PlayerInfo thrower, Vector3 position, Vector3 velocity)
    {
        Networkshooter = thrower;
        shootCollider = thrower != null ? thrower.GetComponentInChildren<Collider>() : null;
        body.position = position;
        body.linearVelocity = velocity;
        previousPosition = position;
        collisionRadius = radius;
        distanceTravelled = 0f;
    }

    void FixedUpdate() => OnFixedBUpdate();

    /// <summary>One physics step: move, sweep from the previous position, explode on a hit or at the end of the range.</summary>
    public void OnFixedBUpdate()
    {
        if (exploded) return;
        body.linearVelocity += new Vector3(0f, -9.81f * stepTime, 0f);
        body.position += body.linearVelocity * stepTime;
        if (CheckCollision(out var explosionPosition)) { ServerExplode(explosionPosition); return; }
        distanceTravelled += (body.position - previousPosition).magnitude;
        previousPosition = body.position;
        if (distanceTravelled >= maxDistance) ServerExplode(body.position);

        bool CheckCollision(out Vector3 explosionPosition)
        {
            explosionPosition = body.position;
            var travel = body.position - previousPosition;
            if (travel.sqrMagnitude < 1e-8f) return false;
            var hits = Physics.SphereCastAll(new Ray(previousPosition, travel), collisionRadius, travel.magnitude,
                    GameManager.LayerSettings.FreezeBombHittablesMask, QueryTriggerInteraction.Ignore)
                .Where(h => h.collider != shootCollider && !h.collider.transform.IsChildOf(transform))
                .OrderBy(h => h.distance).ToArray();
            if (hits.Length == 0) return false;
            explosionPosition = previousPosition + travel.normalized * hits[0].distance;
            return true;
        }
    }

    /// <summary>Explodes at the point: every player in range is frozen and the bomb stops.</summary>
    public void ServerExplode(Vector3 worldPosition)
    {
        exploded = true;
        explodedAt = worldPosition;
        body.linearVelocity = Vector3.zero;
        frozen = Physics.OverlapSphere(worldPosition, freezeRadius, GameManager.LayerSettings.FreezeBombHittablesMask, QueryTriggerInteraction.Ignore)
            .Select(c => c.GetComponentInParent<PlayerInfo>(true)).Where(p => p != null).Distinct().ToList();
    }
}
