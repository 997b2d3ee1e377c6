/*
 * Each LateUpdate, eases the camera toward the target's position plus offset and, if enabled,
 * turns it toward the target; with no target it does nothing.
 */
using UnityEngine;

[System.Serializable]
public class CameraFollow : MonoBehaviour
{
    public Transform target;
    public Vector3 offset = new Vector3(0f, 5f, -10f);
    public float smoothSpeed = 0.125f;
    public bool lookAtTarget = true;

    void LateUpdate()
    {
        if (target != null)
        {
            Vector3 desiredPosition = target.position + offset;
            // Each frame covers smoothSpeed of the remaining gap; 0.125 closes 12.5% of it.
            Vector3 smoothedPosition = Vector3.Lerp(transform.position, desiredPosition, smoothSpeed);
            transform.position = smoothedPosition;
            
            if (lookAtTarget)
            {
                transform.LookAt(target);
            }
        }
    }
}
