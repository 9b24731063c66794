using UnityEngine;

public class HintMarkerBillboard : MonoBehaviour
{
    public float spinDegreesPerSecond = 120f;

    void LateUpdate()
    {
        if (Camera.main == null) return;

        // Make this object face the camera
        transform.LookAt(Camera.main.transform, Vector3.up);

        // Then spin around its own Z so that part looks 2D but still aligned
        transform.Rotate(0f, 0f, spinDegreesPerSecond * Time.deltaTime);
    }

}
