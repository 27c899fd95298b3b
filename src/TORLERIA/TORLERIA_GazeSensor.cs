/*
 * Declares an empty component with no fields or behaviour.
 */
using UnityEngine;

namespace TORLERIA
{
    public class TORLERIA_GazeSensor : MonoBehaviour
    {
    }
}
