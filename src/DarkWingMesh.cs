/*
 * Creates a child of an anchor that owns a dynamic mesh, which Render redraws from a phase and an
 * intensity. Each wing is nine separate feather triangles mirrored across x, and only positions
 * and colors change per call. Phase 3 enlarges the tips by 1.24 and pulses the membrane, while
 * phase 1 or below hides the mesh.
 */
using UnityEngine;

namespace CyroTix
{
    /// <summary>
    /// A two-wing silhouette mesh anchored at the Dark King, shown from phase 2 on.
    /// </summary>
    internal sealed class DarkWingMesh : MonoBehaviour
    {
        private Mesh mesh;
        private MeshRenderer surface;
        /// <summary>
        /// These sizes use a literal 9, so they must change along with Feathers; each triangle
        /// starts at entry (side * Feathers + feather) * 3.
        /// </summary>
        private readonly Vector3[] vertices = new Vector3[9 * 2 * 3];
        private readonly Color[] colors = new Color[9 * 2 * 3];
        private const int Feathers = 9;

        internal static DarkWingMesh Create(Transform anchor)
        {
            GameObject g = new GameObject("Dark King · psychic wings");
            g.transform.SetParent(anchor, false);
            DarkWingMesh owner = g.AddComponent<DarkWingMesh>();
            owner.mesh = new Mesh { name = "Dark King · wing silhouette" }; owner.mesh.MarkDynamic();
            g.AddComponent<MeshFilter>().sharedMesh = owner.mesh;
            owner.surface = g.AddComponent<MeshRenderer>();
            owner.surface.sharedMaterial = HeroVisuals.Material; owner.surface.sortingOrder = 16;
            return owner;
        }

        internal void Render(int phase, float intensity)
        {
            surface.enabled = phase > 1;
            if (phase <= 1) return;
            float time = Time.time; float span = phase == 3 ? 1.24f : 1f;
            for (int side = 0; side < 2; side++)
            {
                for (int feather = 0; feather < Feathers; feather++)
                {
                    // n runs from 1/9 to 1; at n = 1 the tip reaches x = 3.91, or 4.85 at phase 3.
                    float sign = side == 0 ? -1f : 1f; float n = (feather + 1f) / Feathers;
                    float flutter = Mathf.Sin(time * 5.3f - n * 1.1f) * 0.20f;
                    int i = (side * Feathers + feather) * 3;
                    vertices[i + 0] = new Vector3(sign * (0.18f + n * 0.84f), 0.76f - n * 0.71f, 0f);
                    // Mirroring x flips the winding, so the left wing swaps slots 1 and 2 to face
                    // the same way as the right.
                    vertices[i + (side == 0 ? 1 : 2)] = new Vector3(sign * (1.14f + n * 0.95f), 0.87f - n * 0.60f + flutter, 0f);
                    vertices[i + (side == 0 ? 2 : 1)] = new Vector3(sign * (1.17f + n * 2.74f) * span, (0.92f + Mathf.Sin(n * 3.2f) * 0.99f - n * 0.98f + flutter) * span, 0f);
                    var dark = new Color(0.075f, 0.038f, 0.1f, 0.92f * intensity);
                    // In phase 3 the alpha swings between 0.55 and 0.9 of intensity, offset per
                    // feather.
                    var membrane = phase == 3 ? new Color(1f, 0.89f, 0.64f, intensity * (0.55f + 0.35f * Mathf.Abs(Mathf.Sin(time * 9f + feather)))) : new Color(0.67f, 0.42f, 0.16f, 0.86f * intensity);
                    colors[i + 0] = dark; colors[i + (side == 0 ? 1 : 2)] = membrane; colors[i + (side == 0 ? 2 : 1)] = dark;
                }
            }
            mesh.vertices = vertices; mesh.colors = colors;
            // Indices are written after the vertices so they point at existing entries; the vertex
            // count never changes, so one identity list is enough.
            if (mesh.subMeshCount == 0 || mesh.GetIndexCount(0) == 0)
            {
                int[] all = new int[vertices.Length]; for (int i = 0; i < all.Length; i++) all[i] = i;
                mesh.triangles = all;
            }
            mesh.RecalculateBounds();
        }
        /// <summary>
        /// A mesh made with new is not freed along with its GameObject.
        /// </summary>
        private void OnDestroy() { if (mesh) Destroy(mesh); }
    }
}
