/*
 * Holds the ordered list of child waypoints that the patrol agent steps through, and draws it in
 * the editor. The list is rebuilt on validation, on changes to direct children, and whenever a
 * read finds it empty. The traversal mode tells the agent how to move along it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TORLERIA
{
    /// <summary>
    /// Waypoints are the TORLERIA_PatrolWaypoint components under this object, in hierarchy order. A
    /// waypoint on the path object itself is excluded.
    /// </summary>
    public class TORLERIA_PatrolPath : MonoBehaviour
    {
        [SerializeField] private TORLERIA_PatrolTraversalMode traversalMode;
        /// <summary>
        /// Serialized but hidden, so the list built in the editor is saved with the object.
        /// RefreshWaypoints clears and replaces any content it has.
        /// </summary>
        [SerializeField, HideInInspector] private List<TORLERIA_PatrolWaypoint> waypoints = new List<TORLERIA_PatrolWaypoint>();

        public TORLERIA_PatrolTraversalMode TraversalMode => traversalMode;
        public IReadOnlyList<TORLERIA_PatrolWaypoint> Waypoints => waypoints;
        /// <summary>
        /// Counts the cached list without refreshing it, unlike GetWaypoint, so callers such as the
        /// agent refresh first.
        /// </summary>
        public int WaypointCount => waypoints.Count;

        private void OnValidate()
        {
            RefreshWaypoints();
        }

        /// <summary>
        /// Unity calls this when direct children are added or removed, which keeps the cached list
        /// in step.
        /// </summary>
        private void OnTransformChildrenChanged()
        {
            RefreshWaypoints();
        }

        /// <summary>
        /// Returns null for any out-of-range index, -1 included, rather than throwing. An empty
        /// list is rebuilt first.
        /// </summary>
        public TORLERIA_PatrolWaypoint GetWaypoint(int index)
        {
            RefreshWaypointsIfNeeded();
            if (index < 0 || index >= waypoints.Count)
            {
                return null;
            }

            return waypoints[index];
        }

        public void RefreshWaypoints()
        {
            if (waypoints == null)
            {
                waypoints = new List<TORLERIA_PatrolWaypoint>();
            }

            waypoints.Clear();
            // Passing true includes waypoints on inactive children. The results also include this
            // object's own component, which the check below filters out.
            TORLERIA_PatrolWaypoint[] childWaypoints = GetComponentsInChildren<TORLERIA_PatrolWaypoint>(true);
            for (int index = 0; index < childWaypoints.Length; index++)
            {
                TORLERIA_PatrolWaypoint waypoint = childWaypoints[index];
                if (waypoint != null && waypoint.transform != transform)
                {
                    waypoints.Add(waypoint);
                }
            }
        }

        /// <summary>
        /// Only a null or empty list triggers a rebuild, so destroyed entries in a non-empty list
        /// stay until the next full refresh.
        /// </summary>
        private void RefreshWaypointsIfNeeded()
        {
            if (waypoints == null || waypoints.Count == 0)
            {
                RefreshWaypoints();
            }
        }

        private void OnDrawGizmos()
        {
            RefreshWaypointsIfNeeded();
            if (waypoints == null || waypoints.Count == 0)
            {
                return;
            }

            Gizmos.color = new Color(0.15f, 0.8f, 1f, 1f);
            for (int index = 0; index < waypoints.Count; index++)
            {
                TORLERIA_PatrolWaypoint waypoint = waypoints[index];
                if (waypoint == null)
                {
                    continue;
                }

                Gizmos.DrawWireSphere(waypoint.Position, 0.2f);
                if (index + 1 < waypoints.Count && waypoints[index + 1] != null)
                {
                    Gizmos.DrawLine(waypoint.Position, waypoints[index + 1].Position);
                }
            }

            // Loop mode also draws the closing segment from the last waypoint back to the first.
            if (traversalMode == TORLERIA_PatrolTraversalMode.Loop && waypoints.Count > 1 && waypoints[0] != null && waypoints[waypoints.Count - 1] != null)
            {
                Gizmos.DrawLine(waypoints[waypoints.Count - 1].Position, waypoints[0].Position);
            }
        }
    }
}
