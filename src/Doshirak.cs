/*
 * Builds a noodle tray: a hollow shell from stacked rounded-rectangle rings, a flat broth surface,
 * curled noodle tubes, and a lid carrying a label sheet. Tray, broth, lid and hitbox rings all
 * come from Ring with 20 vertices, which Shell joins into walls and caps. Add turns each mesh into
 * a child renderer on its parent's layer. Hitbox rings are registered after the tray body and
 * noodles are built, and the lid transform with its mesh bounds goes to DoshirakLid.Attach last.
 */
using System.Runtime.InteropServices;using System.Collections.Generic;using UnityEngine;
namespace ValsaFen{internal static class Doshirak{const float HalfWidth=.113f,HalfLength=.154f,RimHeight=.069f,LidBase=.071f,LidTop=.079f,LiquidHeight=.047f;const int CornerSteps=5;
/// <summary>
/// The tray rings climb outward to the rim at RimHeight, then turn inward and down to .012, which
/// makes the tray hollow: the first cap at y 0 faces down and the last, at .012, faces up as the
/// inner floor. The hitbox rings cover the base, the widest ring and LidBase, but not LidTop. The
/// label, a child of the lid, lies at y .0793, .0003 above LidTop; its UVs are divided by e, a
/// projective map, so grid corner (0,0) samples (.3, .307).
/// </summary>
internal static Transform BuildVisual(Transform parent,ValuableHitboxes hitboxes){var root=new GameObject("White Doshirak tray"){layer=parent.gameObject.layer};root.transform.SetParent(parent,false);var tray=PlayerShell.Surface("Matte white food tray",new Color32(238,244,241,255),.24f);var lid=PlayerShell.Surface("White Doshirak lid",new Color32(250,252,250,255),.32f);var label=PlayerShell.Surface("Doshirak beef label",Color.white,.38f,"doshirak-label.png");var liquid=PlayerShell.Surface("Clear amber broth surface",new Color32(167,104,45,255),.83f);var outside=Ring(.091f,.13f,.018f,0);var widest=Ring(HalfWidth,HalfLength,.024f,.064f);Add(root.transform,Shell("Hollow tray",outside,Ring(.099f,.138f,.021f,.013f),Ring(.106f,.147f,.022f,.052f),Ring(.109f,.150f,.023f,.056f),widest,Ring(HalfWidth,HalfLength,.024f,.068f),Ring(.110f,.151f,.022f,RimHeight),Ring(.100f,.141f,.018f,RimHeight),Ring(.098f,.139f,.018f,.061f),Ring(.085f,.123f,.016f,.012f)),tray);
 // flat surfaces inside the curved walls
var brothRing=Ring(.093f,.134f,.018f,LiquidHeight);Add(root.transform,Surface("Broth",brothRing),liquid);AddNoodles(root.transform);hitboxes.AttachTo(root.transform);hitboxes.Rings(new[]{outside,widest,Ring(HalfWidth,HalfLength,.024f,LidBase)});
 // the label is a separate sheet just above the lid, avoiding flickering
 // coplanar faces.
var lidMesh=Shell("Doshirak lid",Ring(.108f,.149f,.023f,LidBase),Ring(HalfWidth,HalfLength,.024f,.074f),Ring(.111f,.152f,.023f,.077f),Ring(.108f,.149f,.021f,LidTop));var lidTransform=Add(root.transform,lidMesh,lid);Add(lidTransform,Label(),label);DoshirakLid.Attach(parent.gameObject,lidTransform,lidMesh.bounds);return root.transform;}
 // every strand is curled in plan and in its vertical section, giving a
 // readable noodle pattern instead of straight instanced “logs”.
static void AddNoodles(Transform model){var pale=new PlushMesh();var golden=new PlushMesh();for(int index=0;index<14;index++){float phase=index*2.41f;bool crosswise=index>=9;var strand=new NoodleParameters{Length=(crosswise?.068f:.111f)+.009f*Mathf.Sin(index*2.19f),Phase=phase,Crosswise=crosswise,Offset=crosswise?Mathf.Lerp(-.084f,.084f,(index-9)/4f):Mathf.Lerp(-.071f,.071f,index/8f)};var rings=new Vector3[25][];for(int i=0;i<25;i++){float t=i/24f;var center=Noodle(t,strand);var axis=(Noodle(t+.002f,strand)-Noodle(t-.002f,strand)).normalized;var reference=Vector3.Cross(Vector3.up,axis).normalized;var normal=Vector3.Cross(axis,reference);rings[i]=new Vector3[5];for(int j=0;j<5;j++){float a=2f*Mathf.PI*j/5;rings[i][j]=center+.0025f*(reference*Mathf.Cos(a)-normal*Mathf.Sin(a));}}(index%3==0?golden:pale).AddSweep(rings);}
// Indices 0, 3, 6, 9 and 12 go to the golden mesh and the other nine to the pale one. Strands 0–8
// run along z at x offsets from -.071 to .071, and strands 9–13 run along x at z offsets from
// -.084 to .084. Each has 25 rings of 5 vertices at radius .0025, with the ring axis from a
// central difference of ±.002 in t.
pale.Mount(model,"Pale curled noodles",PlayerShell.Surface("Soft wheat noodles",new Color32(250,208,117,255),.5f));golden.Mount(model,"Golden curled noodles",PlayerShell.Surface("Golden wheat noodles",new Color32(234,174,83,255),.54f));}
/// <summary>
/// Four 90° corner arcs of 5 points each, in order of increasing angle from +x towards +z, form a
/// rounded rectangle at one height; straight edges join the arcs. With x .113 and radius .024, the
/// corner centres sit at x ±.089.
/// </summary>
static Vector3[] Ring(float x,float z,float radius,float height){var vertices=new Vector3[20];for(int side=0;side<4;side++){float rx=side==0||side==3?x-radius:radius-x;float rz=side<2?z-radius:radius-z;for(int corner=0;corner<CornerSteps;corner++){float angle=(side+corner/4f)*.5f*Mathf.PI;vertices[side*CornerSteps+corner]=new(rx+radius*Mathf.Cos(angle),height,rz+radius*Mathf.Sin(angle));}}return vertices;}
/// <summary>
/// Each edge between consecutive rings gets two triangles, wrapping from the last vertex to the
/// first, so all rings need the same vertex count. Cap puts its fan centre at x 0, z 0 at the
/// ring's height, which only fits rings centred on the y axis, as Ring's are.
/// </summary>
static Mesh Shell(string name,params Vector3[][] rings){int pointsPerRing=rings[0].Length;var vertices=new List<Vector3>();var triangles=new List<int>();foreach(var ring in rings)vertices.AddRange(ring);for(int ring=0;ring<rings.Length-1;ring++)for(int vertex=0;vertex<pointsPerRing;vertex++){int a=ring*pointsPerRing+vertex,b=ring*pointsPerRing+(vertex+1)%pointsPerRing;triangles.AddRange(new[]{a,a+pointsPerRing,b,b,a+pointsPerRing,b+pointsPerRing});}Cap(vertices,triangles,0,pointsPerRing,false);Cap(vertices,triangles,(rings.Length-1)*pointsPerRing,pointsPerRing,true);return BuildMesh(name,vertices,triangles);}
 // Flat cap over the given ring, facing upward.
static Mesh Surface(string name,Vector3[] ring){var vertices=new List<Vector3>(ring);var triangles=new List<int>();Cap(vertices,triangles,0,ring.Length,true);return BuildMesh(name,vertices,triangles);}
 // Centered fan. `faceUp` follows the supplied loop direction.
static void Cap(List<Vector3> vertices,List<int> triangles,int start,int sides,bool faceUp){int center=vertices.Count;vertices.Add(new(0,vertices[start].y,0));for(int index=0;index<sides;index++){int a=start+index,b=start+(index+1)%sides;triangles.AddRange(faceUp?new[]{center,b,a}:new[]{center,a,b});}}
 // A 9x9 vertex grid over the lid top, with a projective UV mapping onto
 // the label image.
static Mesh Label(){var vertices=new List<Vector3>();var uv=new List<Vector2>();var triangles=new List<int>();const float length=.266f;for(int row=0;row<=8;row++)for(int column=0;column<=8;column++){float u=column/8f,v=row/8f;vertices.Add(new((u-.5f)*.19f,.0793f,(v-.5f)*length));float e=1-.10332306f*u-.00574951f*v;uv.Add(new((.21598253f*u+.07328001f*v+.3f)/e,(-.06711713f*u+.42907667f*v+.30701753f)/e));if(row==0||column==0)continue;int b=vertices.Count-1,a=b-9-1;triangles.AddRange(new[]{a,b-1,b,a,b,a+1});}var mesh=BuildMesh("Projected Doshirak label",vertices,triangles);mesh.SetUVs(0,uv);return mesh;}
/// <summary>
/// The returned transform lets the lid receive the label as its own child, so the label moves with
/// the lid.
/// </summary>
static Transform Add(Transform parent,Mesh mesh,Material material){var go=new GameObject(mesh.name){layer=parent.gameObject.layer};go.transform.SetParent(parent,false);go.AddComponent<MeshFilter>().sharedMesh=mesh;go.AddComponent<MeshRenderer>().sharedMaterial=material;return go.transform;}
/// <summary>
/// Normals are averaged over shared vertices, so ring vertices shared with a cap get normals
/// blended between wall and cap.
/// </summary>
static Mesh BuildMesh(string name,List<Vector3> vertices,List<int> triangles){var mesh=new Mesh{name=name};mesh.SetVertices(vertices);mesh.SetTriangles(triangles,0);mesh.RecalculateNormals();return mesh;}
/// <summary>
/// along spans -Length to +Length as t goes from 0 to 1, and weave adds two sideways sine ripples
/// up to .0125 in total. Crosswise strands sit .0035 higher and slant .034 across their run.
/// Lengthwise strands can dip to .047 minus the .0025 radius, just below the broth.
/// </summary>
static Vector3 Noodle(float t,in NoodleParameters strand){float along=(2f*t-1f)*strand.Length;float weave=.0085f*Mathf.Sin(t*28f+strand.Phase)+.004f*Mathf.Sin(t*47f+strand.Phase);float height=(strand.Crosswise?.055f:.0515f)+.0045f*Mathf.Sin(t*21f+strand.Phase);return strand.Crosswise?new(along,height,strand.Offset+.034f*(t-.5f)+weave):new(strand.Offset+weave,height,along);}
/// <summary>
/// Passed to Noodle by in reference; Auto layout lets the runtime order the fields.
/// </summary>
[StructLayout(LayoutKind.Auto)]private struct NoodleParameters{public float Length,Phase,Offset;public bool Crosswise;}}}
