// Stand-in for the host engine (Unity): cameras that project world points; nothing is rendered.
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, aspect = 16f / 9f;
        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main => Engine.Behaviours().OfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        /// <summary>Perspective projection: x and y run 0..1 across the view, z is the depth along the camera's forward.</summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * l.z;
            return new Vector3(0.5f + l.x / (2f * h * aspect), 0.5f + l.y / (2f * h), l.z);
        }
    }
}
