/*
 * Spins the object about its local Z axis by 30 degrees per second in the negative direction.
 * Time.deltaTime makes the speed independent of the frame rate.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class RotateScript : MonoBehaviour
{
    Quaternion rot;

    void Update()
    {
        rot = transform.localRotation; 
        transform.localRotation = Quaternion.Euler(rot.eulerAngles + new Vector3(0, 0, -30) * Time.deltaTime);
    }
}
