/*
 * Declares an empty MonoBehaviour with no fields or behaviour of its own.
 */
using UnityEngine;

namespace TORLERIA
{
    public class TORLERIA_InputSensor : MonoBehaviour
    {
    }
}
