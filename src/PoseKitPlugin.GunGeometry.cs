/*
 * Turns an item into a description of its shape, relative to its root. Enabled box, sphere and
 * capsule colliders become primitives. Mesh filters become meshes with their vertices moved into
 * the root's frame while a shared vertex budget lasts; any other mesh is reduced to a box from its
 * bounds. Interactive parts and the pump are added with their paths and transforms. The markers
 * array is always empty.
 */
using System.Collections.Generic;
using BepInEx;
using FistVR;
using UnityEngine;

namespace GT3PoseKit
{
    public partial class PoseKitPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The item's shape for captures and models, in root space as ToGunSpace gives it: its colliders, its
        /// readable meshes up to MaxMeshVertices in all, a box for each mesh it could not read or had no room
        /// for, its parts and its pump.
        /// </summary>
        GunGeo BuildGeo(Transform root, out int readable, out int boxed)
        {
            readable = 0;
            boxed = 0;
            List<GeoPrim> prims = new List<GeoPrim>();
            // Passing false leaves out colliders on inactive objects, and a disabled collider is
            // skipped on the next line.
            foreach (Collider c in root.GetComponentsInChildren<Collider>(false))
            {
                if (c == null || !c.enabled) continue;
                // Prim fills in the name, transform and world scale; the shape fields for each
                // collider kind are set below.
                GeoPrim p = Prim(root, c.transform);
                p.trigger = c.isTrigger;
                BoxCollider box = c as BoxCollider;
                SphereCollider sphere = c as SphereCollider;
                CapsuleCollider capsule = c as CapsuleCollider;
                if (box != null)
                {
                    p.kind = "box";
                    p.center = Floats(box.center);
                    p.size = Floats(box.size);
                }
                else if (sphere != null)
                {
                    p.kind = "sphere";
                    p.center = Floats(sphere.center);
                    p.radius = sphere.radius;
                }
                else if (capsule != null)
                {
                    p.kind = "capsule";
                    p.center = Floats(capsule.center);
                    p.radius = capsule.radius;
                    p.height = capsule.height;
                    p.dir = capsule.direction;
                }
                else continue;
                prims.Add(p);
            }

            List<GeoMesh> meshes = new List<GeoMesh>();
            // With ExportMeshes off there is no room for any mesh, so each one is boxed.
            int room = _exportMeshes.Value ? _maxMeshVerts.Value : 0;
            // Rotating by the inverse of the root's rotation after subtracting its position puts
            // points in the root's frame, but the root's scale is not divided out, so distances
            // stay in world units.
            Quaternion inv = Quaternion.Inverse(root.rotation);
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(false))
            {
                Mesh mesh = mf != null ? mf.sharedMesh : null;
                if (mesh == null) continue;
                // The budget is shared across meshes in the order they are found: with room 10000,
                // a 6000-vertex mesh is stored and leaves 4000, so a later readable 5000-vertex
                // mesh is boxed.
                if (mesh.isReadable && mesh.vertexCount <= room)
                {
                    Vector3[] v = mesh.vertices;
                    float[] flat = new float[v.Length * 3];
                    for (int i = 0; i < v.Length; i++)
                    {
                        Vector3 w = inv * (mf.transform.TransformPoint(v[i]) - root.position);
                        flat[i * 3] = w.x;
                        flat[i * 3 + 1] = w.y;
                        flat[i * 3 + 2] = w.z;
                    }
                    // The triangle indices point into flat in steps of three floats, one vertex
                    // each.
                    meshes.Add(new GeoMesh { name = mf.name, v = flat, t = mesh.triangles });
                    room -= v.Length;
                    readable++;
                }
                else
                {
                    // Unity keeps a mesh's bounds even where its vertices can't be read.
                    GeoPrim p = Prim(root, mf.transform);
                    p.kind = "box";
                    // The bounds are in the mesh's local space, so this box depends on the
                    // filter's transform and world scale taken by Prim.
                    p.center = Floats(mesh.bounds.center);
                    p.size = Floats(mesh.bounds.size);
                    prims.Add(p);
                    boxed++;
                }
            }

            List<PartInfo> parts = new List<PartInfo>();
            // Unlike colliders and meshes, parts are searched on inactive objects as well, and
            // IsPart decides which ones count.
            foreach (FVRInteractiveObject io in root.GetComponentsInChildren<FVRInteractiveObject>(true))
                if (IsPart(io, root)) parts.Add(Part(root, io));
            FVRAlternateGrip pump = FindPump(root);
            return new GunGeo
            {
                prims = prims.ToArray(),
                meshes = meshes.ToArray(),
                markers = new Marker[0],
                parts = parts.ToArray(),
                pump = pump != null ? Part(root, pump) : null
            };
        }

        // Scale is the world scale, as the offsets are in world units.
        private static GeoPrim Prim(Transform root, Transform t)
        {
            return new GeoPrim { name = t.name, xf = ToGunSpace(root, t), scale = Floats(t.lossyScale) };
        }

        private static PartInfo Part(Transform root, FVRInteractiveObject io)
        {
            // The path comes from the part's own transform, but the pose comes from HpiParent of
            // the part.
            return new PartInfo { name = io.name, path = RelPath(root, io.transform), type = io.GetType().Name, xf = ToGunSpace(root, HpiParent(io)) };
        }

        private static float[] Floats(Vector3 v) { return new float[] { v.x, v.y, v.z }; }
    }
}
