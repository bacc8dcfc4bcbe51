// Stand-in for UnityEngine.Camera (Unity engine rendering): the main camera and a perspective view (60 degrees, 16:9) used for visibility, written from the plug-in's calls.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        [SerializeField] private float _fieldOfView = 60f;
        [SerializeField] private float _nearClipPlane = 0.3f;
        [SerializeField] private float _farClipPlane = 1000f;
        [SerializeField] private float _aspect = 16f / 9f;

        /// <summary>The first enabled camera tagged MainCamera, else the first enabled camera; null without one.</summary>
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera camera in FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID))
                {
                    if (!camera.enabled) continue;
                    if (camera.CompareTag("MainCamera")) return camera;
                    if (first == null) first = camera;
                }
                return first;
            }
        }

        /// <summary>The point in the camera's own frame: x right, y up, z along its view.</summary>
        private Vector3 ToView(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);

        /// <summary>False when the box lies wholly outside one of the view's six planes.</summary>
        internal bool Sees(Bounds box)
        {
            float ty = (float)System.Math.Tan(_fieldOfView * 0.5f * Mathf.Deg2Rad), tx = ty * _aspect;
            Vector3 min = box.min, max = box.max;
            Vector3[] view = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                view[i] = ToView(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z));
            }
            for (int plane = 0; plane < 6; plane++)
            {
                bool allOut = true;
                foreach (Vector3 p in view)
                {
                    bool outside;
                    switch (plane)
                    {
                        case 0: outside = p.z < _nearClipPlane; break;
                        case 1: outside = p.z > _farClipPlane; break;
                        case 2: outside = p.x < -p.z * tx; break;
                        case 3: outside = p.x > p.z * tx; break;
                        case 4: outside = p.y < -p.z * ty; break;
                        default: outside = p.y > p.z * ty; break;
                    }
                    if (!outside)
                    {
                        allOut = false;
                        break;
                    }
                }
                if (allOut) return false;
            }
            return true;
        }

        /// <summary>Whether any enabled camera of the scene sees the box.</summary>
        internal static bool AnySees(Bounds box)
        {
            foreach (Camera camera in FindObjectsByType<Camera>(FindObjectsSortMode.None))
            {
                if (camera.enabled && camera.Sees(box)) return true;
            }
            return false;
        }
    }
}
