// Stand-in for Unity's Transform, Camera, colliders and raycasts (CoreModule, PhysicsModule).
// No physics engine: rays are cast against the boxes of BoxCollider components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using M = System.Numerics.Matrix4x4;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentT;
        [NonSerialized] internal List<Transform> children = new List<Transform>();
        internal Vector3 localPositionV;
        internal Quaternion localRotationQ = Quaternion.identity;
        internal Vector3 localScaleV = Vector3.one;

        public Transform parent
        {
            get { return parentT; }
            set { SetParent(value, true); }
        }

        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }

        public Vector3 localPosition { get { return localPositionV; } set { localPositionV = value; } }
        public Quaternion localRotation { get { return localRotationQ; } set { localRotationQ = value.Normalized(); } }
        public Vector3 localScale { get { return localScaleV; } set { localScaleV = value; } }

        public Vector3 position
        {
            get { return parentT == null ? localPositionV : Vector3.From(System.Numerics.Vector3.Transform(localPositionV.N, parentT.LocalToWorld())); }
            set
            {
                M.Invert(parentT == null ? M.Identity : parentT.LocalToWorld(), out var inverse);
                localPositionV = Vector3.From(System.Numerics.Vector3.Transform(value.N, inverse));
            }
        }

        public Quaternion rotation
        {
            get { return parentT == null ? localRotationQ : parentT.rotation * localRotationQ; }
            set { localRotationQ = (parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value).Normalized(); }
        }

        public Vector3 lossyScale
        {
            get { return parentT == null ? localScaleV : Vector3.Scale(parentT.lossyScale, localScaleV); }
        }

        internal M LocalToWorld()
        {
            var local = M.CreateScale(localScaleV.N) * M.CreateFromQuaternion(localRotationQ.N) * M.CreateTranslation(localPositionV.N);
            return parentT == null ? local : local * parentT.LocalToWorld();
        }

        public void SetParent(Transform newParent)
        {
            SetParent(newParent, true);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            var worldScale = lossyScale;
            parentT?.children.Remove(this);
            parentT = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                var parentScale = newParent == null ? Vector3.one : newParent.lossyScale;
                localScaleV = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
            }
        }

        public void Rotate(Vector3 axis, float angle)
        {
            localRotation = localRotationQ * Quaternion.AngleAxis(angle, axis);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            localRotation = localRotationQ * Quaternion.Euler(xAngle, yAngle, zAngle);
        }

        public void LookAt(Vector3 worldPosition)
        {
            rotation = Quaternion.LookRotation(worldPosition - position, Vector3.up);
        }
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = Vector3.Normalize(direction);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
        public Transform transform { get { return collider == null ? null : collider.transform; } }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal bool Intersect(Ray ray, out float distance)
        {
            distance = 0;
            M.Invert(transform.LocalToWorld(), out var inverse);
            var origin = System.Numerics.Vector3.Transform(ray.origin.N, inverse);
            var direction = System.Numerics.Vector3.TransformNormal(ray.direction.N, inverse);
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            float[] o = { origin.X, origin.Y, origin.Z }, d = { direction.X, direction.Y, direction.Z };
            float[] min = { center.x - size.x / 2, center.y - size.y / 2, center.z - size.z / 2 };
            float[] max = { center.x + size.x / 2, center.y + size.y / 2, center.z + size.z / 2 };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < min[i] || o[i] > max[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            distance = near;
            return near <= far && near >= 0;
        }
    }

    public struct LayerMask
    {
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var name in layerNames)
            {
                if (Engine.layers.TryGetValue(name, out var layer))
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            var hits = RaycastAll(ray, maxDistance, layerMask);
            hitInfo = hits.FirstOrDefault();
            return hits.Length > 0;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            foreach (var go in Engine.objects.Where(o => (layerMask & (1 << o.layer)) != 0 && o.activeInHierarchy))
            {
                foreach (var box in go.components.OfType<BoxCollider>().Where(b => b.enabled))
                {
                    if (box.Intersect(ray, out var distance) && distance <= maxDistance)
                    {
                        hits.Add(new RaycastHit { point = ray.origin + ray.direction * distance, distance = distance, collider = box });
                    }
                }
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60;
        public int eventMask = -1;

        public static Camera main
        {
            get { return Engine.objects.Where(o => o.tag == "MainCamera" && o.activeInHierarchy).Select(o => o.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled); }
        }

        private Vector3 ViewDirection(Vector3 screen, float depth)
        {
            float half = (float)Math.Tan(fieldOfView * Math.PI / 360);
            float aspect = (float)Screen.width / Screen.height;
            float nx = screen.x / Screen.width * 2 - 1, ny = screen.y / Screen.height * 2 - 1;
            return transform.rotation * new Vector3(nx * half * aspect * depth, ny * half * depth, depth);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            // The ray starts at the camera's position here, whereas Unity starts it on the near
            // clipping plane.
            return new Ray(transform.position, ViewDirection(position, 1));
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return transform.position + ViewDirection(position, position.z);
        }
    }
}
