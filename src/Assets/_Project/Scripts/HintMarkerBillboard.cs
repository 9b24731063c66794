using UnityEngine;

public class HintMarkerBillboard : MonoBehaviour
{
    public float spinDegreesPerSecond = 120f;

    float _spinAngle;

    void LateUpdate()
    {
        if (Camera.main == null) return;

        // Make this object face the camera
        transform.LookAt(Camera.main.transform, Vector3.up);

        // Then spin around its own Z so that part looks 2D but still aligned
        // (LookAt resets the rotation, so turn by the whole angle spun so far)
        _spinAngle += spinDegreesPerSecond * Time.deltaTime;
        // LookAt resets the rotation each frame. At 120°/s, half a second adds 60°.
        transform.Rotate(0f, 0f, _spinAngle);
    }

}
