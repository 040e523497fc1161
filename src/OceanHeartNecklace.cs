/*
 * Builds a procedural jewelled necklace: a heart-shaped pendant stone on a metal setting, ringed
 * by small stones, hanging from a closed chain of 28 links. BuildVisual lays all geometry out in a
 * flat plan (x across, y becoming z) with heights passed separately, and Gem and Pin append
 * triangles into one Cut per material. Add then turns each filled Cut into its own mesh and
 * material under the necklace object. Hitbox prisms are registered alongside the visual parts from
 * the same plan points, so both share one scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValsaFen {
	internal static class OceanHeartNecklace {
		/// <summary>
		/// Closed 18-point heart outline, mirrored about x = 0, with its tip at the bottom (y
		/// -0.160) and its notch at (0, 0.108); callers scale it and then offset it by the pendant
		/// position.
		/// </summary>
		private static readonly Vector2[] Heart = {
			new Vector2(0f, -0.160f),
			new Vector2(0.071f, -0.107f),
			new Vector2(0.126f, -0.048f),
			new Vector2(0.158f, 0.017f),
			new Vector2(0.163f, 0.076f),
			new Vector2(0.142f, 0.123f),
			new Vector2(0.105f, 0.151f),
			new Vector2(0.067f, 0.152f),
			new Vector2(0.026f, 0.133f),
			new Vector2(0f, 0.108f),
			new Vector2(-0.026f, 0.133f),
			new Vector2(-0.067f, 0.152f),
			new Vector2(-0.105f, 0.151f),
			new Vector2(-0.142f, 0.123f),
			new Vector2(-0.163f, 0.076f),
			new Vector2(-0.158f, 0.017f),
			new Vector2(-0.126f, -0.048f),
			new Vector2(-0.071f, -0.107f)
		};

		internal static Transform BuildVisual(Transform parent, ValuableHitboxes hitboxes) {
			GameObject necklace = new GameObject("Heart of the Ocean necklace") { layer = parent.gameObject.layer };
			necklace.transform.SetParent(parent, false);
			hitboxes.AttachTo(necklace.transform);
			Cut metal = new Cut();
			Cut crownCut = new Cut();
			Cut table = new Cut();
			// Gem gives fans to materials[0] and gives side faces to indices (i+1) and (i+2)
			// modulo the count, so with four Cuts the side colours rotate around the stone.
			Cut[] facets = new[] { new Cut(), new Cut(), new Cut(), new Cut() };
			// With two Cuts, table takes the top and bottom fans and the side faces alternate
			// between crownCut and table.
			Cut[] lowerFacets = { table, crownCut };
			Vector2 pendant = new Vector2(0f, -0.335f);

			// Pendant setting, heart stone and its ring of small stones
			Vector3[] setting = Array.ConvertAll(Heart, point => Point(pendant + point * 1.12f, -0.018f));
			// The rim matches the stone's crown ring (0.68 of the outline at height 0.057), so the
			// prism spans from the setting's base up to the stone's top.
			Vector3[] rim = Array.ConvertAll(Heart, point => Point(pendant + point * 0.68f, 0.057f));
			hitboxes.Prism(setting.Concat(rim), true);
			// The setting is the same heart at 1.12 scale and height -0.018 to 0.017, and the
			// stone above starts at 0.015, so the two overlap slightly with no gap.
			Gem(new[] { metal }, Heart, pendant, 0f, 1.12f, -0.018f, 0.017f);
			Gem(facets, Heart, pendant, 0f, 1f, 0.015f, 0.057f);
			Vector2[] lower = Array.ConvertAll(Heart, point => point * 1.063f + pendant);
			// The (i + 0.5) / 42 offset places the 42 hexagonal stones half a spacing away from
			// the path's start point, so the seam gets no doubled stone.
			for (int i = 0; i < 42; i++) {
				Vector2 center = SampleClosed(lower, (i + 0.5f) / 42f, out _);
				Gem(lowerFacets, Circle(6, 0.0102f), center, 0f, 1f, 0.016f, 0.031f);
			}

			// Chain: a closed path of alternating oval and round jewelled links
			Vector2[] chain = {
				new Vector2(0f, -0.164f),
				new Vector2(-0.134f, -0.117f),
				new Vector2(-0.219f, -0.027f),
				new Vector2(-0.268f, 0.112f),
				new Vector2(-0.210f, 0.243f),
				new Vector2(-0.241f, 0.353f),
				new Vector2(-0.145f, 0.412f),
				new Vector2(-0.031f, 0.377f),
				new Vector2(0.084f, 0.408f),
				new Vector2(0.227f, 0.351f),
				new Vector2(0.267f, 0.239f),
				new Vector2(0.220f, 0.130f),
				new Vector2(0.242f, 0.025f),
				new Vector2(0.184f, -0.080f),
				new Vector2(0.093f, -0.136f)
			};
			for (int i = 0; i < 28; i++) {
				Vector2 start = SampleClosed(chain, i / 28f, out Vector2 tangent);
				// The modulo makes link 27 end at fraction 0, which closes the chain.
				Vector2 end = SampleClosed(chain, (i + 1) % 28 / 28f, out _);
				float angle = Mathf.Atan2(tangent.y, tangent.x);
				Pin(metal, start, end);
				// Even links use an oval that points along +x before rotation; odd links use an
				// octagon of radius 0.0165.
				Vector2[] outline = i % 2 == 0
					? new[] { new Vector2(0.030f, 0f), new Vector2(0.012f, 0.015f), new Vector2(-0.008f, 0.017f), new Vector2(-0.023f, 0.008f), new Vector2(-0.024f, -0.006f), new Vector2(-0.008f, -0.017f), new Vector2(0.012f, -0.015f) }
					: Circle(8, 0.0165f);
				float sin = Mathf.Sin(angle);
				float cos = Mathf.Cos(angle);
				// This uses the same rotation and 1.14 scale as the metal Gem call below, so the
				// hitbox follows the link setting.
				Vector3[] linkSetting = Array.ConvertAll(outline, p => Point(start + new Vector2(p.x * cos - p.y * sin, p.x * sin + p.y * cos) * 1.14f, -0.012f));
				Vector2 direction = end - start;
				Vector2 along = direction.normalized;
				Vector2 thickness = new Vector2(-along.y, along.x) * 0.005f;
				// Two points near the next link's centre stretch each link's prism over the pin,
				// so there is no gap between link hitboxes.
				hitboxes.Prism(linkSetting.Concat(new[] { Point(end + thickness, 0.022f), Point(end - thickness, 0.022f) }), true);
				Gem(new[] { metal }, outline, start, angle, 1.14f, -0.012f, 0.013f);
				Gem(lowerFacets, outline, start, angle, 1f, 0.009f, 0.022f);
			}

			// Only the metal is metallic; the four pendant facet colours get emission at different
			// strengths.
			Add(necklace.transform, metal, "Silver settings and links", "#C1C8D4", 0.75f, 0.58f);
			Add(necklace.transform, table, "Clear stone facets", "#C9DAE6", 0.73f);
			Add(necklace.transform, crownCut, "Clear stone crown", "#F1F8FF", 0.83f);
			Add(necklace.transform, facets[0], "Deep cobalt table", "#2252BA", 0.80f, 0f, 0.24f);
			Add(necklace.transform, facets[1], "Indigo facets", "#1D349D", 0.77f, 0f, 0.16f);
			Add(necklace.transform, facets[2], "Blue facets", "#4C90F2", 0.77f, 0f, 0.26f);
			Add(necklace.transform, facets[3], "Violet blue facets", "#4941BE", 0.77f, 0f, 0.18f);
			return necklace.transform;
		}

		/// <summary>
		/// Regular polygon that starts on +x and steps evenly by angle; for example, six sides give
		/// vertices 60 degrees apart.
		/// </summary>
		private static Vector2[] Circle(int sides, float radius) {
			Vector2[] points = new Vector2[sides];
			for (int i = 0; i < sides; i++) {
				float angle = Mathf.PI * 2f * i / sides;
				points[i] = new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
			}
			return points;
		}

		/// <summary>
		/// Samples a closed polyline by arc length. It sums all segments, including the closing
		/// one, then walks segments until the remaining distance fits. Fraction 0 returns path[0]
		/// with the direction toward path[1]. An empty path reaches the throw.
		/// </summary>
		private static Vector2 SampleClosed(Vector2[] path, float fraction, out Vector2 direction) {
			float total = 0f;
			for (int i = 0; i < path.Length; i++) total += Vector2.Distance(path[i], path[(i + 1) % path.Length]);
			float distance = total * fraction;
			for (int i = 0; i < path.Length; i++) {
				Vector2 a = path[i];
				Vector2 b = path[(i + 1) % path.Length];
				float length = Vector2.Distance(a, b);
				// The last-segment check absorbs float leftovers near fraction 1, and Vector2.Lerp
				// clamps its t.
				if (distance <= length || i == path.Length - 1) {
					direction = (b - a).normalized;
					return Vector2.Lerp(a, b, distance / length);
				}
				distance -= length;
			}
			throw new InvalidOperationException("Invalid necklace path.");
		}

		private static void Pin(Cut metal, Vector2 start, Vector2 end) {
			Vector2 direction = end - start;
			// A flat bar 0.01 wide lying at a single height, facing up.
			Vector2 thickness = new Vector2(-direction.y, direction.x).normalized * 0.005f;
			metal.Quad(Point(start - thickness, 0.008f), Point(start + thickness, 0.008f), Point(end + thickness, 0.008f), Point(end - thickness, 0.008f), Vector3.up);
		}

		/// <summary>
		/// Makes three rings: low (90% at bottom), girdle (full size, 34% of the way up) and top
		/// (68% at crown). With bottom 0.015 and crown 0.057, the girdle sits at 0.0293. Side quads
		/// and crown triangles join the rings, and fans close the top and the bottom.
		/// </summary>
		private static void Gem(Cut[] materials, Vector2[] outline, Vector2 center, float angle, float scale, float bottom, float crown) {
			int count = outline.Length;
			Vector3[] middle = new Vector3[count], top = new Vector3[count], low = new Vector3[count];
			float sin = Mathf.Sin(angle), cos = Mathf.Cos(angle);
			for (int i = 0; i < count; i++) {
				Vector2 point = outline[i];
				Vector2 local = new Vector2(point.x * cos - point.y * sin, point.x * sin + point.y * cos) * scale;
				low[i] = Point(center + local * 0.90f, bottom);
				middle[i] = Point(center + local, Mathf.Lerp(bottom, crown, 0.34f));
				top[i] = Point(center + local * 0.68f, crown);
			}
			for (int i = 0; i < count; i++) {
				int next = (i + 1) % count;
				// Horizontal vector from the centre to the edge midpoint at girdle height, used to
				// orient the side faces outward.
				Vector3 outward = (middle[i] + middle[next]) * 0.5f - new Vector3(center.x, middle[i].y, center.y);
				Cut material = materials[(i + 1) % materials.Length];
				material.Quad(low[i], low[next], middle[next], middle[i], outward);
				material.Triangle(middle[i], middle[next], top[i], Vector3.up);
				materials[(i + 2) % materials.Length].Triangle(middle[next], top[next], top[i], Vector3.up);
				materials[0].Triangle(top[i], top[next], Point(center, crown), Vector3.up);
				materials[0].Triangle(low[i], low[next], Point(center, bottom), -Vector3.up);
			}
		}

		/// <summary>
		/// Maps plan y to world z and stretches height by 2.25.
		/// </summary>
		private static Vector3 Point(Vector2 point, float y) => new Vector3(point.x, y * 2.25f, point.y);

		private static void Add(Transform parent, Cut cut, string name, string tint, float gloss, float metallic = 0f, float glow = 0f) {
			GameObject go = new GameObject(name) { layer = parent.gameObject.layer };
			go.transform.SetParent(parent, false);
			Material material = PlayerShell.Surface(name, ColorUtility.TryParseHtmlString(tint, out Color value) ? value : Color.white, gloss, null);
			material.SetFloat("_Metallic", metallic);
			if (glow > 0f) {
				material.EnableKeyword("_EMISSION");
				material.SetColor("_EmissionColor", value * glow);
			}
			go.AddComponent<MeshFilter>().sharedMesh = cut.Mesh(name);
			go.AddComponent<MeshRenderer>().sharedMaterial = material;
		}

		private sealed class Cut {
			private readonly List<Vector3> vertices = new List<Vector3>();
			internal void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward) {
				Triangle(a, b, c, outward);
				Triangle(a, c, d, outward);
			}
			internal void Triangle(Vector3 a, Vector3 b, Vector3 c, Vector3 outward) {
				// Swaps two corners so the winding-derived normal points along outward.
				if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) < 0f) {
					Vector3 swap = c;
					c = b;
					b = swap;
				}
				vertices.Add(a);
				vertices.Add(b);
				vertices.Add(c);
			}
			/// <summary>
			/// Vertices are never shared, so the indices are just 0..n-1, and RecalculateNormals
			/// gives flat, faceted shading.
			/// </summary>
			internal Mesh Mesh(string name) {
				Mesh mesh = new Mesh { name = name };
				mesh.SetVertices(vertices);
				int[] triangles = new int[vertices.Count];
				for (int i = 0; i < triangles.Length; i++) triangles[i] = i;
				mesh.SetTriangles(triangles, 0);
				mesh.RecalculateNormals();
				return mesh;
			}
		}
	}
}
