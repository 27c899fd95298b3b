/*
 * Tracks which player avatars overlap a 3D box trigger and tells each avatar's swimming controller
 * when its body first enters and finally leaves the water. Each avatar keeps one entry holding the
 * controller, looked up once on first contact, and a count of its colliders inside, so a body made
 * of several colliders gets one enter and one exit.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TORLERIA
{
/// <summary>
/// Authorable swimming volume. Counts the avatar colliders inside its trigger and notifies
/// the owning avatar's IVE3_SwimmingController when the avatar enters or leaves the volume.
/// </summary>
[RequireComponent(typeof(BoxCollider))]
public class TORLERIA_WaterVolume : MonoBehaviour
{
    private readonly Dictionary<TORLERIA_AvatarManager, AvatarOverlap> overlaps = new Dictionary<TORLERIA_AvatarManager, AvatarOverlap>();
    private BoxCollider waterCollider;

    public BoxCollider WaterCollider => waterCollider;

    /// <summary>
    /// A dot product above 0.9999 means local up is almost exactly world up; any visible tilt or a
    /// flipped box makes this false.
    /// </summary>
    public bool HasValidOrientation => Vector3.Dot(transform.up.normalized, Vector3.up) > 0.9999f;

    /// <summary>
    /// Drops the entry without calling ExitSwimmingVolume; a later enter starts a new count and
    /// looks the controller up again.
    /// </summary>
    public void ReleaseAvatar(TORLERIA_AvatarManager avatar)
    {
        if (avatar != null)
        {
            overlaps.Remove(avatar);
        }
    }

    private void Awake()
    {
        ResolveCollider();
    }

    private void Reset()
    {
        ResolveCollider();
        if (waterCollider != null)
            waterCollider.isTrigger = true;
    }

    /// <summary>
    /// Runs in the editor on inspector edits, so the box is made a trigger again if someone unticks
    /// it.
    /// </summary>
    private void OnValidate()
    {
        ResolveCollider();
        if (waterCollider != null)
            waterCollider.isTrigger = true;
    }

    private void OnDisable()
    {
        // Disabling counts as leaving, so no controller is left swimming in a volume that can no
        // longer send exits.
        foreach (var overlap in overlaps.Values)
        {
            overlap.controller?.ExitSwimmingVolume(waterCollider);
        }
        overlaps.Clear();
    }

    private void OnTriggerEnter(Collider other)
    {
        // Only enters are gated: an avatar whose enter was skipped has no entry, so its exit
        // returns early and sends nothing.
        if (!TORLERIA_GameManager.IsGameplayActiveInScene()) return;
        var avatar = other != null ? other.GetComponentInParent<TORLERIA_AvatarManager>() : null;
        if (avatar == null) return;

        if (!overlaps.TryGetValue(avatar, out var overlap))
        {
            overlap = new AvatarOverlap { controller = FindSwimmingController(avatar) };
            overlaps.Add(avatar, overlap);
        }
        // Two colliders entering give counts 1 then 2, and only the first calls
        // EnterSwimmingVolume.
        overlap.colliderCount++;
        if (overlap.colliderCount == 1)
            overlap.controller?.EnterSwimmingVolume(waterCollider);
    }

    private void OnTriggerExit(Collider other)
    {
        var avatar = other != null ? other.GetComponentInParent<TORLERIA_AvatarManager>() : null;
        if (avatar == null || !overlaps.TryGetValue(avatar, out var overlap)) return;

        // The clamp keeps the count from going below zero; from 2, one exit leaves 1 and returns,
        // the next reaches 0, notifies and removes.
        overlap.colliderCount = Mathf.Max(0, overlap.colliderCount - 1);
        if (overlap.colliderCount > 0) return;

        overlap.controller?.ExitSwimmingVolume(waterCollider);
        overlaps.Remove(avatar);
    }

    private void ResolveCollider()
    {
        if (waterCollider == null)
        {
            waterCollider = GetComponent<BoxCollider>();
        }
    }

    private static IVE3_SwimmingController FindSwimmingController(TORLERIA_AvatarManager avatar)
    {
        // Only components on the avatar's own GameObject are checked, and the first match wins;
        // null leaves the avatar counted but never notified.
        var behaviours = avatar.GetComponents<MonoBehaviour>();
        foreach (var behaviour in behaviours)
        {
            if (behaviour is IVE3_SwimmingController controller)
            {
                return controller;
            }
        }

        return null;
    }

    private sealed class AvatarOverlap
    {
        public IVE3_SwimmingController controller;
        public int colliderCount;
    }
}
}
