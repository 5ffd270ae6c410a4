// Stand-in for Unity's built-in components (rendering, physics, camera, audio, animation): they hold what the
// game sets and reads; raycasts test enabled colliders as boxes at their transforms; nothing is drawn or simulated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Mesh : Object { }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    /// <summary>
    /// Keeps the image bytes and, for a PNG, its size.
    /// </summary>
    public class Texture2D : Texture
    {
        public byte[] bytes = new byte[0];

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public bool LoadImage(byte[] data)
        {
            bytes = data;
            // Only a PNG's width and height are read, from bytes 16 to 23 of its header, and no
            // pixels are decoded; JPG data, which Unity also loads, gives false here.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material() { }

        public Material(Material source)
        {
            name = source.name;
            foreach (var p in source.properties) properties[p.Key] = p.Value;
        }

        public void SetTexture(string property, Texture value) => properties[property] = value;
        public Texture GetTexture(string property) => properties.TryGetValue(property, out object v) ? v as Texture : null;
        public void SetFloat(string property, float value) => properties[property] = value;
        public float GetFloat(string property) => properties.TryGetValue(property, out object v) && v is float f ? f : 0;
        public void SetColor(string property, Color value) => properties[property] = value;
    }

    public class Renderer : Component
    {
        Material instance;

        public bool enabled = true;
        public Material sharedMaterial = new Material();
        public Rendering.ShadowCastingMode shadowCastingMode;

        /// <summary>
        /// The renderer's own copy of its shared material, made at the first use.
        /// </summary>
        public Material material
        {
            get { return instance ??= new Material(sharedMaterial); }
            set { instance = value; sharedMaterial = value; }
        }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        public Vector3[] positions = new Vector3[0];

        public void SetPositions(Vector3[] points) => positions = (Vector3[])points.Clone();
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;

        public Mesh mesh
        {
            // Unity's mesh getter gives the filter its own copy of the shared mesh at first use;
            // this stub returns the shared mesh itself.
            get { return sharedMesh; }
            set { sharedMesh = value; }
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
    }

    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezeRotation = 112 }

    /// <summary>
    /// Holds its flags and velocity; there is no simulation.
    /// </summary>
    public class Rigidbody : Component
    {
        public bool useGravity = true;
        public bool isKinematic;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public RigidbodyConstraints constraints;

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius)
        {
            // Unity scales the force down with distance, gives none beyond explosionRadius and
            // applies it through the body's mass; here the radius is ignored and the full force is
            // added straight to the velocity.
            if (!isKinematic) velocity += (transform.position - explosionPosition).normalized * explosionForce;
        }
    }

    public class Collision
    {
        public GameObject gameObject;
    }

    public struct Ray
    {
        public Vector3 origin, direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>
        /// Unity's default mask leaves out the Ignore Raycast layer; ~0 here tests every layer.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hit) => Raycast(ray, out hit, float.PositiveInfinity, ~0);

        /// <summary>
        /// The nearest enabled collider of the mask's layers that the ray meets, each taken as a box of its
        /// transform's scale (times a BoxCollider's size) around its position.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask)
        {
            hit = default;
            float best = maxDistance;
            foreach (Collider c in PlayerLoop.objects.Where(g => g.activeInHierarchy && (layerMask & 1 << g.layer) != 0)
                .SelectMany(g => g.components.OfType<Collider>()).Where(c => c.enabled))
            {
                // Rotation is ignored, so a turned box is tested as if axis-aligned, unlike Unity.
                Vector3 half = Vector3.Scale(c.transform.lossyScale, c is BoxCollider b ? b.size : Vector3.one) * 0.5f;
                Vector3 min = c.transform.position - half, max = c.transform.position + half;
                float near = 0, far = best;
                bool miss = false;
                for (int axis = 0; axis < 3 && !miss; axis++)
                {
                    float o = axis == 0 ? ray.origin.x : axis == 1 ? ray.origin.y : ray.origin.z;
                    float d = axis == 0 ? ray.direction.x : axis == 1 ? ray.direction.y : ray.direction.z;
                    float lo = axis == 0 ? Math.Min(min.x, max.x) : axis == 1 ? Math.Min(min.y, max.y) : Math.Min(min.z, max.z);
                    float hi = axis == 0 ? Math.Max(min.x, max.x) : axis == 1 ? Math.Max(min.y, max.y) : Math.Max(min.z, max.z);
                    if (Math.Abs(d) < 1e-6f)
                    {
                        miss = o < lo || o > hi;
                        continue;
                    }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                    miss = near > far;
                }
                if (miss || near > best) continue;
                best = near;
                hit = new RaycastHit { collider = c, distance = near, point = ray.origin + ray.direction * near };
            }
            return hit.collider != null;
        }
    }

    /// <summary>
    /// A perspective camera looking down its forward axis, over a 1920×1080 screen.
    /// </summary>
    public class Camera : Behaviour
    {
        public int cullingMask = ~0;
        public float nearClipPlane = 0.3f;
        public float fieldOfView = 60;

        public static Camera main => PlayerLoop.objects.Where(g => g.tag == "MainCamera" && g.activeInHierarchy)
            .Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);

        public Vector3 ViewportToScreenPoint(Vector3 p) => new Vector3(p.x * Screen.width, p.y * Screen.height, p.z);

        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            float h = (float)Math.Tan(fieldOfView * Math.PI / 360) * p.z, w = h * Screen.width / Screen.height;
            Vector3 local = new Vector3((p.x / Screen.width * 2 - 1) * w, (p.y / Screen.height * 2 - 1) * h, p.z);
            return transform.position + transform.rotation * local;
        }

        public Ray ScreenPointToRay(Vector3 p) => new Ray(transform.position, ScreenToWorldPoint(new Vector3(p.x, p.y, 1)) - transform.position);
    }

    public class AudioClip : Object { }

    public class AudioListener : Behaviour { }

    /// <summary>
    /// Nothing is heard: it keeps what it was asked to play.
    /// </summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1;
        public bool loop;
        public bool mute;
        public List<AudioClip> oneShots = new List<AudioClip>();

        /// <summary>
        /// Unity starts the clip here; this stub records nothing, unlike PlayOneShot, which keeps
        /// clips but ignores volumeScale.
        /// </summary>
        public void Play() { }

        public void PlayOneShot(AudioClip clip, float volumeScale) => oneShots.Add(clip);
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public void SetBool(string name, bool value) => bools[name] = value;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.Playables
{
    public class PlayableDirector : Behaviour { }
}
