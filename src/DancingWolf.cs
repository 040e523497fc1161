/*
 * Builds a wolf plush out of swept tubes and ellipsoids and passes one new root object to every
 * Mount call. BuildVisual keeps one PlushMesh per material and fills it with shapes. Its local
 * helpers Sweep and AddEllipsoid also send a coarser copy of each shape they build to the supplied
 * ValuableHitboxes. Taper and Oval turn section lists or ellipsoid sizes into rings of vertices,
 * and Ring lays out each ring around a local axis. The limb pivots from Shoulder, Hip and
 * TailPivot are the first sections of the arm, leg and tail sweeps, and side -1 or +1 mirrors a
 * point in x.
 */
using UnityEngine;
namespace ValsaFen{internal static class DancingWolf{internal const string LeftArm="Wolf left arm",RightArm="Wolf right arm",LeftLeg="Wolf left leg",RightLeg="Wolf right leg",Tail="Wolf tail";internal static Vector3 Shoulder(int side)=>new(side*.131f,.692f,.019f);internal static Vector3 Hip(int side)=>new(side*.088f,.441f,.009f);
/// <summary>
/// The tail pivot lies on the centre line behind the hips, and the tail sweep's first section sits
/// exactly here; Shoulder(-1) likewise gives (-.131, .692, .019), and any side value other than ±1
/// scales the x offset.
/// </summary>
internal static readonly Vector3 TailPivot=new(0,.423f,-.103f);
/// <summary>
/// The root takes the parent's layer and is attached with worldPositionStays false, and hitboxes
/// are attached to it before any shape is added. Meshes are grouped by material, not by body part,
/// so pupils share the nose mesh and eye highlights share the fang mesh. Only shapes passed through
/// Sweep or AddEllipsoid get hitboxes; direct Add and AddSweep calls, such as the chest patch,
/// mouth, eyes, fangs and ear linings, are visual only.
/// </summary>
internal static Transform BuildVisual(Transform parent,ValuableHitboxes hitboxes){var root=new GameObject("Dancing wolf plush"){layer=parent.gameObject.layer}.transform;root.SetParent(parent,false);hitboxes.AttachTo(root);Texture2D fur=Fur();Material body=Surface("Wolf grey-brown fur",new Color32(130,124,112,255),fur);Material darkBody=Surface("Thick dark grey fur",new Color32(107,106,101,255),fur);Material pale=Surface("Pale muzzle and chest fur",new Color32(183,174,156,255),fur);Material lining=Surface("Warm grey ear lining",new Color32(153,119,113,255),fur);Material dark=Surface("Dark nose and claws",new Color32(54,46,45,255),null,.26f);Material mouthLining=Surface("Mouth lining",new Color32(92,43,43,255));Material ivory=Surface("Warm ivory stitching",new Color32(230,220,201,255));Material amber=Surface("Amber eyes",new Color32(180,133,63,255),null,.45f);
 // torso
var torso=new PlushMesh();var torsoPath=new[]{new Section(0,.357f,-.014f,.055f,.063f),new Section(0,.417f,-.018f,.145f,.112f),new Section(0,.489f,-.033f,.125f,.105f),new Section(0,.578f,-.046f,.139f,.117f),new Section(0,.650f,-.039f,.171f,.137f),new Section(0,.720f,-.012f,.128f,.104f),new Section(0,.793f,.013f,.074f,.072f)};Sweep(torso,torsoPath);AddEllipsoid(torso,new Vector3(0,.776f,.021f),new Vector3(.101f,.134f,.089f),Vector3.up);
// head and face accents
var head=new PlushMesh();var eyes=new PlushMesh();var muzzle=new PlushMesh();var earLining=new PlushMesh();var mouth=new PlushMesh();var fangs=new PlushMesh();var nose=new PlushMesh();muzzle.Add(Oval(new Vector3(0,.643f,.07f),new Vector3(.118f,.145f,.042f),new Vector3(0,.96f,-.28f),20,11));AddEllipsoid(head,new Vector3(0,.917f,.039f),new Vector3(.132f,.135f,.127f),Vector3.up);AddEllipsoid(muzzle,new Vector3(0,.901f,.17f),new Vector3(.083f,.052f,.124f),Vector3.up);AddEllipsoid(muzzle,new Vector3(0,.813f,.152f),new Vector3(.062f,.029f,.102f),new Vector3(0,.97f,-.24f));mouth.Add(Oval(new Vector3(0,.843f,.167f),new Vector3(.061f,.052f,.093f),Vector3.up,20,11));nose.Add(Oval(new Vector3(0,.916f,.269f),new Vector3(.058f,.034f,.040f),Vector3.up,18,9));
// The loop runs for side -1, then +1, mirroring only x; Width and Depth stay positive because Ring
// applies them along its own axes. The eye highlight's -.006 x offset isn't multiplied by side, so
// both highlights shift toward -x. Each arm sweep begins at Shoulder(side) and each leg at
// Hip(side), so the pivot coincides with the first ring, and side<0 picks the Left names.
for(int side=-1;side<=1;side+=2){var ear=new[]{new Section(side*.083f,.982f,.036f,.053f,.037f),new Section(side*.101f,1.041f,.030f,.040f,.030f),new Section(side*.119f,1.110f,.020f,.003f,.004f)};Sweep(head,ear);earLining.AddSweep(Taper(new[]{new Section(side*.090f,1.015f,.060f,.031f,.012f),new Section(side*.100f,1.049f,.052f,.023f,.013f),new Section(side*.115f,1.096f,.027f,.002f,.003f)},14));head.Add(Oval(new Vector3(side*.103f,.878f,.050f),new Vector3(.043f,.075f,.077f),new Vector3(side*.34f,-.94f,0),16,9));var eyeCenter=new Vector3(side*.081f,.947f,.142f);eyes.Add(Oval(eyeCenter,new Vector3(.024f,.018f,.009f),Vector3.up,14,9));nose.Add(Oval(eyeCenter+new Vector3(0,0,.007f),new Vector3(.010f,.013f,.005f),Vector3.up,10,7));fangs.Add(Oval(eyeCenter+new Vector3(-.006f,.005f,.011f),new Vector3(.004f,.005f,.0025f),Vector3.up,8,5));fangs.AddSweep(Taper(new[]{new Section(side*.041f,.852f,.236f,.003f,.004f),new Section(side*.046f,.876f,.226f,.010f,.010f)},10));
 // arms
var arm=new PlushMesh();Sweep(arm,new[]{new Section(Shoulder(side),.050f,.051f),new Section(side*.185f,.643f,.042f,.042f,.044f),new Section(side*.224f,.567f,.075f,.038f,.035f),new Section(side*.209f,.518f,.129f,.029f,.034f),new Section(side*.156f,.488f,.174f,.036f,.031f),new Section(side*.142f,.482f,.181f,.013f,.018f)});arm.Mount(root,side<0?LeftArm:RightArm,body);
 // legs
var leg=new PlushMesh();Sweep(leg,new[]{new Section(Hip(side),.063f,.062f),new Section(side*.106f,.359f,.014f,.053f,.055f),new Section(side*.110f,.257f,.049f,.035f,.036f),new Section(side*.100f,.151f,.009f,.024f,.028f),new Section(side*.095f,.046f,.006f,.026f,.029f)});AddEllipsoid(leg,new Vector3(side*.093f,.033f,.051f),new Vector3(.044f,.043f,.066f),Vector3.up,0);leg.Mount(root,side<0?LeftLeg:RightLeg,body);}
 // bushy tail extends backward from its pivot
var tail=new PlushMesh();Sweep(tail,new[]{new Section(TailPivot,.063f,.047f),new Section(.009f,.348f,-.183f,.068f,.061f),new Section(.044f,.321f,-.277f,.065f,.056f),new Section(.084f,.344f,-.364f,.051f,.049f),new Section(.111f,.397f,-.435f,.034f,.029f),new Section(.122f,.463f,-.476f,.006f,.008f)});tail.Mount(root,Tail,darkBody);torso.Mount(root,"Long grey-brown body",body);head.Mount(root,"Wolf head and pointed ears",darkBody);muzzle.Mount(root,"Pale chest and muzzle",pale);earLining.Mount(root,"Ear lining",lining);nose.Mount(root,"Nose and pupils",dark);mouth.Mount(root,"Open mouth",mouthLining);eyes.Mount(root,"Amber eyes",amber);fangs.Mount(root,"Fangs and eye highlights",ivory);return root;
 // one smooth surface follows the path; a coarser copy feeds the compound hitboxes.
void Sweep(PlushMesh mesh,Section[] path){mesh.AddSweep(Taper(path,16));hitboxes.Tube(Flatten(Taper(path,10)),10,2);}
// The visual ellipsoid uses 20 sides by 13 rows and the hitbox copy 12 by 7, just as Sweep uses 16
// sides for the surface and 10 for the hitbox tube. A finite floor clamps each vertex's y from
// below: the foot at centre y .033 with half height .043 would reach -.010, so floor 0 flattens it
// into a sole at y 0.
void AddEllipsoid(PlushMesh mesh,Vector3 center,Vector3 size,Vector3 axis,float floor=float.NegativeInfinity){mesh.Add(Oval(center,size,axis,20,13,floor));hitboxes.Rings(Oval(center,size,axis,12,7,floor));}}
/// <summary>
/// Sets mainTexture after PlayerShell.Surface, so materials built without a texture get null
/// assigned; gloss defaults to .12.
/// </summary>
static Material Surface(string name,Color32 color,Texture2D texture=null,float gloss=.12f){var m=PlayerShell.Surface(name,color,gloss);m.mainTexture=texture;return m;}
/// <summary>
/// The fixed seed gives the same 128×128 grey pattern on every run, and Next(221,255) yields values
/// 221 to 254. Apply(true,true) rebuilds the mipmaps and drops the CPU-side copy, so the pixels
/// can't be read or changed afterwards.
/// </summary>
static Texture2D Fur(){var texture=new Texture2D(128,128,TextureFormat.RGBA32,true){wrapMode=TextureWrapMode.Repeat};var pixels=new Color32[16384];var random=new System.Random(51439);for(int i=0;i<pixels.Length;i++){byte v=(byte)random.Next(221,255);pixels[i]=new Color32(v,v,v,255);}texture.SetPixels32(pixels);texture.Apply(true,true);return texture;}
/// <summary>
/// One reference vector, chosen from the first-to-last direction, serves every ring, so ring vertex
/// 0 stays on the same side along the path and the sweep doesn't twist; right replaces forward once
/// that direction comes within about 45° of forward (|dot| ≥ .71). Each ring's axis is a central
/// difference of its neighbours, one-sided at the ends, so a bend is split between its two
/// segments.
/// </summary>
static Vector3[][] Taper(Section[] path,int sides){var rings=new Vector3[path.Length][];var direction=(path[path.Length-1].Center-path[0].Center).normalized;var reference=Mathf.Abs(Vector3.Dot(direction,Vector3.forward))<.71f?Vector3.forward:Vector3.right;for(int i=0;i<path.Length;i++){var axis=(path[Mathf.Min(i+1,path.Length-1)].Center-path[Mathf.Max(0,i-1)].Center).normalized;rings[i]=Ring(path[i],axis,reference,sides);}return rings;}
/// <summary>
/// Latitudes t run from -1.565 to 1.565, just short of ±π/2, so the end rings keep a tiny radius
/// (cos 1.565 ≈ .006) instead of collapsing to a point. size.y is the half-extent along axis, and
/// size.x and size.z are the ring half-extents. Up replaces forward as reference when axis is
/// within about 32° of forward (|dot| ≥ .85). rows must be at least 2.
/// </summary>
static Vector3[][] Oval(Vector3 center,Vector3 size,Vector3 axis,int sides,int rows,float floor=float.NegativeInfinity){axis=axis.normalized;var reference=Mathf.Abs(Vector3.Dot(axis,Vector3.forward))<.85f?Vector3.forward:Vector3.up;var rings=new Vector3[rows][];for(int i=0;i<rows;i++){float t=Mathf.Lerp(-1.565f,1.565f,i/(float)(rows-1)),radius=Mathf.Cos(t);var section=new Section(center+axis*(size.y*Mathf.Sin(t)),size.x*radius,size.z*radius);rings[i]=Ring(section,axis,reference,sides);for(int j=0;j<sides;j++)rings[i][j].y=Mathf.Max(floor,rings[i][j].y);}return rings;}
/// <summary>
/// u and v are perpendicular to axis and to each other; Width is the half-extent along u, Depth
/// along v, and angle 0 starts on u. A reference parallel to axis would make u zero and collapse
/// the ring, which the callers' choice of reference avoids.
/// </summary>
static Vector3[] Ring(Section section,Vector3 axis,Vector3 reference,int sides){var u=Vector3.Cross(axis,reference).normalized;var v=Vector3.Cross(u,axis).normalized;var vertices=new Vector3[sides];for(int i=0;i<sides;i++){var angle=2*Mathf.PI*i/sides;vertices[i]=section.Center+u*(section.Width*Mathf.Cos(angle))+v*(section.Depth*Mathf.Sin(angle));}return vertices;}
/// <summary>
/// Rings are copied end to end, so each must have as many vertices as the first, as Taper produces.
/// </summary>
static Vector3[] Flatten(Vector3[][] rings){var flat=new Vector3[rings.Length*rings[0].Length];for(int ring=0;ring<rings.Length;ring++)rings[ring].CopyTo(flat,ring*rings[ring].Length);return flat;}
/// <summary>
/// One sweep cross-section: a centre point plus elliptical half-extents; the float overload builds
/// the centre from x, y and z.
/// </summary>
private readonly struct Section{internal readonly Vector3 Center;internal readonly float Width,Depth;internal Section(float x,float y,float z,float width,float depth):this(new Vector3(x,y,z),width,depth){}internal Section(Vector3 center,float width,float depth){Center=center;Width=width;Depth=depth;}}
}}
