/*
 * Provides two builders. The first makes a looping, glowing star-sparkle particle system with a
 * star sprite drawn in code. The second makes the plush from an imported mesh and texture and
 * gives it hitboxes cut from that same mesh. Slice takes the vertices inside a height band, plus
 * the points where triangle edges cross the band's top or bottom, and passes them to the hitboxes
 * as one prism. The bands stack from y 0 to 1, and the lowest band is split into left and right
 * halves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValsaFen
{
    internal static class EdwardSparkles
    {
        /// <summary>
        /// When no glow or sprite is given, a warm HDR colour and the generated star are used.
        /// </summary>
        internal static ParticleSystem Create(Transform parent, Shader shader, string name = "Edward sparkles", Color? glow = null, Texture2D sprite = null)
        {
            var go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            var system = go.AddComponent<ParticleSystem>();
            var main = system.main;
            // Does not start on its own; whoever holds the returned system has to play it.
            main.playOnAwake = false;
            main.loop = true;
            // World space, so sparkles already emitted stay where they were while the parent
            // moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Local;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.95f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.45f, 1.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.065f, 0.23f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.maxParticles = 76;
            var emission = system.emission;
            emission.enabled = true;
            emission.rateOverTime = 45f;
            // Each loop cycle starts with a burst of 22 particles, then emits 45 per second, with
            // at most 76 alive at once.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 22) });
            var shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 1.2f;
            shape.radiusThickness = 0.8f;
            var size = system.sizeOverLifetime;
            size.enabled = true;
            // Each particle grows to full size quickly, shrinks to 0.36, swells back to 0.92 and
            // vanishes, which makes it twinkle.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.15f), new Keyframe(0.22f, 1f), new Keyframe(0.57f, 0.36f), new Keyframe(0.77f, 0.92f), new Keyframe(1f, 0f)));
            var texture = sprite ?? CreateStar();
            var material = new Material(shader) { name = name, mainTexture = texture };
            material.SetFloat("_Mode", 1f);   // cutout
            // Opaque alpha-tested blending (One/Zero with depth writes): pixels below 0.15 alpha
            // are cut, so the star edges are hard.
            material.SetFloat("_Cutoff", 0.15f);
            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
            material.SetInt("_ZWrite", 1);
            material.SetOverrideTag("RenderType", "TransparentCutout");
            material.EnableKeyword("_ALPHATEST_ON");
            material.EnableKeyword("_EMISSION");
            material.SetTexture("_EmissionMap", texture);
            // Colour channels above 1 are HDR, which makes the sparkles brighter than plain white.
            material.SetColor("_EmissionColor", glow ?? new Color(2.4f, 1.7f, 0.62f));
            // 2450 is Unity's AlphaTest queue, which draws after opaque geometry.
            material.renderQueue = 2450;
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return system;
        }

        private static Texture2D CreateStar()
        {
            var pixels = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // u and v are each axis's distance from the centre, 0 to 1. Near the centre alpha
                // clamps to 1. On an axis at u=0.5, v≈0.03, alpha is (1−0.5−0.14)·2 ≈ 0.72. At
                // u=v=0.2 it is 0, so only a thin four-point cross shows.
                float u = Mathf.Abs((x + 0.5f) / 32f * 2f - 1f);
                float v = Mathf.Abs((y + 0.5f) / 32f * 2f - 1f);
                float outer = Mathf.Max(u, v);
                float inner = Mathf.Min(u, v);
                float alpha = Mathf.Clamp01((1f - outer - 4.5f * inner) * 2f);
                // Brightness runs from 120 at the faint edges up to 255 where the sprite is fully
                // opaque.
                byte brightness = (byte)(120f + 135f * alpha);
                pixels[y * 32 + x] = new Color32(brightness, brightness, brightness, (byte)(alpha * 255f));
            }
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, true) { name = "Edward sparkle mask", wrapMode = TextureWrapMode.Clamp };
            texture.SetPixels32(pixels);
            texture.Apply(true, true);
            return texture;
        }
    }

    internal static class EdwardPlush
    {
        internal static Transform BuildVisual(Transform parent, ValuableHitboxes hitboxes)
        {
            // The vertex and index arrays returned alongside the mesh are kept to build the
            // hitboxes.
            var (mesh, vertices, indices) = ImportedMesh.Read("Edward plush Meshy mesh", "edward-meshy.mesh");
            var material = PlayerShell.Surface("Edward felt albedo", Color.white, 0.06f, "edward-meshy.png");
            // Felt should look matte, so specular highlights are switched off both by property and
            // by keyword.
            material.SetFloat("_SpecularHighlights", 0f);
            material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
            var visual = new GameObject("Edward plush") { layer = parent.gameObject.layer };
            visual.transform.SetParent(parent, false);
            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            visual.AddComponent<MeshRenderer>().sharedMaterial = material;
            hitboxes.AttachTo(visual.transform);
            AddHitboxes(hitboxes, vertices, indices);
            return visual.transform;
        }

        private static void AddHitboxes(ValuableHitboxes hitboxes, Vector3[] vertices, int[] indices)
        {
            // The bands assume the model spans y 0 to 1 in local units; vertices outside that
            // range land in no slice. The lowest band is split by the sign of x into two separate
            // hulls.
            Slice(0f, 0.19f, p => p.x < 0f, hitboxes, vertices, indices);
            Slice(0f, 0.19f, p => p.x >= 0f, hitboxes, vertices, indices);
            Slice(0.19f, 0.53f, _ => true, hitboxes, vertices, indices);
            Slice(0.53f, 0.73f, _ => true, hitboxes, vertices, indices);
            Slice(0.73f, 0.88f, _ => true, hitboxes, vertices, indices);
            Slice(0.88f, 1f, _ => true, hitboxes, vertices, indices);
        }

        private static void Slice(float low, float high, Func<Vector3, bool> include, ValuableHitboxes hitboxes, Vector3[] vertices, int[] indices)
        {
            var points = new List<Vector3>();
            float[] heights = { low, high };
            // The bounds are inclusive, so a vertex exactly on a boundary is added to both
            // neighbouring slices.
            foreach (var vertex in vertices)
                if (vertex.y >= low && vertex.y <= high && include(vertex)) points.Add(vertex);
            // Every triangle edge is tested against both band limits; an edge shared by two
            // triangles adds its crossing point twice.
            for (int t = 0; t < indices.Length; t += 3)
                for (int e = 0; e < 3; e++)
                {
                    var a = vertices[indices[t + e]];
                    var b = vertices[indices[t + (e + 1) % 3]];
                    foreach (float height in heights)
                    {
                        // An edge is skipped unless its ends lie on opposite sides of the height.
                        // When they do, their y values differ, so the division below cannot be by
                        // zero. Example: a.y=0.1, b.y=0.3, height 0.19 gives t=0.45.
                        if (a.y < height == b.y < height) continue;
                        var crossing = Vector3.Lerp(a, b, (height - a.y) / (b.y - a.y));
                        // y is set to the exact height to remove rounding error from the
                        // interpolation.
                        crossing.y = height;
                        // The filter is applied again so that in the split band, crossings from
                        // the other half are dropped.
                        if (include(crossing)) points.Add(crossing);
                    }
                }
            hitboxes.Prism(points, true);
        }
    }
}
