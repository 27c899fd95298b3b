// Stand-in for the Cinemachine package (not the package itself): a plain component holding its
// targets; it drives no camera.
using UnityEngine;

namespace Unity.Cinemachine
{
    public class CinemachineCamera : MonoBehaviour
    {
        [field: SerializeField] public Transform Follow { get; set; }
        [field: SerializeField] public Transform LookAt { get; set; }
    }
}
