/*
 * Turns the object each frame to face where the mouse points. It aims at the first collider hit by
 * the camera ray within maximumLength, or else at the point maximumLength along that ray.
 */
using UnityEngine;

public class RotateToMouse : MonoBehaviour
{
    public Camera cam;
    public float maximumLength;
    Ray rayMouse;
    Vector3 pos;
    Vector3 direction;
    Quaternion rotation;
	// Update is called once per frame
	void Update ()
    {
        if (cam != null)
        {
            RaycastHit hit;
            Vector3 mousePos = Input.mousePosition;
            rayMouse = cam.ScreenPointToRay(mousePos);
            if (Physics.Raycast(rayMouse.origin, rayMouse.direction, out hit, maximumLength))
            {
                RotateToMouseDirection(gameObject, hit.point);
            }
            else
            {
                var pos = rayMouse.GetPoint(maximumLength);
                RotateToMouseDirection(gameObject, pos); 
            }
        }
        else
        {
            Debug.Log("No Camera");
        }
    }
   
    void RotateToMouseDirection (GameObject obj, Vector3 destination)
    {
        direction = destination - obj.transform.position;
        rotation = Quaternion.LookRotation(direction);
        // A Lerp factor of 1 yields the target rotation, so the object snaps to it with no
        // smoothing.
        obj.transform.rotation = Quaternion.Lerp(obj.transform.rotation, rotation, 1); 
    }

    /// <summary>
    /// Returns the rotation last computed by RotateToMouseDirection.
    /// </summary>
    public Quaternion GetRotation ()
    {
        return rotation; 
    }
}
