/*
 * Keeps one persistent object that owns every short-lived visual effect and advances them all from
 * its own Update. Callers reach it through Get and can spawn pooled quads, emit single particles
 * into seven shared emitters, borrow one of three point lights, queue timed area jobs, or bake
 * skinned meshes into fading ghosts. Update interpolates each quad's scale, position, spin and
 * alpha until it expires, fades the lights and ghosts, and runs the jobs at their set rates. It
 * also redraws the ring under the current target and rebinds emitter materials when the factory's
 * library changes. A scene load calls ReleaseAll.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace MMO
{
    public class VfxRuntime:MonoBehaviour
    {
        /// <summary>
        /// Awake assigns this and Get creates the object while it is null. OnDestroy clears it only
        /// if it still points at the instance being destroyed.
        /// </summary>
        public static VfxRuntime Instance{get;private set;}
        /// <summary>
        /// Cached property ID, so the per-frame color writes on quads, ghosts and the marker skip
        /// the string lookup.
        /// </summary>
        static readonly int BaseColorId=Shader.PropertyToID("_BaseColor");
        /// <summary>
        /// Returns null outside play mode, so callers at edit time must check for null. Otherwise
        /// it lazily creates a GameObject that survives scene loads. AddComponent runs Awake at
        /// once, which already assigns Instance and builds the emitters and lights.
        /// </summary>
        public static VfxRuntime Get()
        {
            if(!Application.isPlaying)return null;
            if(Instance==null)
            {
                var go=new GameObject("VfxRuntime");
                DontDestroyOnLoad(go);
                Instance=go.AddComponent<VfxRuntime>();
            }
            return Instance;
        }
        static Mesh quadMesh;
        /// <summary>
        /// Built on first access and shared by every quad and the marker. The unit square is
        /// centered on the origin, so the transform's scale equals the quad's size in world units.
        /// Triangles 0,2,1 and 2,3,1 wind clockwise when seen from the -Z side, which matches the
        /// back normals. An unrotated quad therefore faces a camera looking along +Z, and taking
        /// the camera's rotation keeps it facing the view.
        /// </summary>
        public static Mesh QuadMesh
        {
            get
            {
                if(quadMesh!=null)return quadMesh;
                quadMesh=new Mesh{name="VfxQuad"};
                quadMesh.vertices=new[]
                {
                    new Vector3(-0.5f,-0.5f,0),new Vector3(0.5f,-0.5f,0),
                    new Vector3(-0.5f,0.5f,0),new Vector3(0.5f,0.5f,0)
                };
                quadMesh.uv=new[]
                {
                    new Vector2(0,0),new Vector2(1,0),new Vector2(0,1),new Vector2(1,1)
                };
                quadMesh.triangles=new[]{0,2,1,2,3,1};
                quadMesh.normals=new[]{Vector3.back,Vector3.back,Vector3.back,Vector3.back};
                quadMesh.RecalculateBounds();
                // DontSave keeps this runtime mesh out of saved scenes.
                quadMesh.hideFlags=HideFlags.DontSave;
                return quadMesh;
            }
        }
        /// <summary>
        /// The cap counts live and free quads together. Once 110 exist, Spawn recycles the earliest
        /// live quad instead of allocating a new one.
        /// </summary>
        const int MaxQuads=110;
        readonly List<FxQuad> live=new List<FxQuad>(MaxQuads);
        readonly Stack<FxQuad> free=new Stack<FxQuad>(MaxQuads);
        /// <summary>
        /// Pooled animation state that Update reads every frame. Spawn resets every field, so a
        /// caller tunes the returned object afterwards, for example by setting delay, billboard,
        /// follow or the move fields.
        /// </summary>
        public class FxQuad
        {
            public GameObject go;
            public Transform t;
            public MeshRenderer r;
            public MaterialPropertyBlock mpb;
            public float start;
            /// <summary>
            /// Seconds after start before animating begins. While it is pending, Update holds alpha
            /// at zero.
            /// </summary>
            public float delay;
            public float dur;
            public Vector3 fromScale;
            public Vector3 toScale;
            public float fromAlpha=1f;
            public float toAlpha;
            /// <summary>
            /// Extra multipliers on the lerped alpha that ramp over these many seconds at the start
            /// and end of dur. Zero turns each one off.
            /// </summary>
            public float fadeIn;
            public float fadeOut;
            public Color color;
            public bool billboard;
            /// <summary>
            /// Used only when moving is false: each frame the quad sits at follow.position plus
            /// followOffset.
            /// </summary>
            public Transform follow;
            public Vector3 followOffset;
            public Quaternion baseRot;
            /// <summary>
            /// Z-axis spin in degrees, eased from spinFrom to spinTo. It is applied on top of
            /// baseRot, or on top of the camera rotation when billboard is set.
            /// </summary>
            public float spinFrom;
            public float spinTo;
            // straight-line move from moveFrom to moveTo over dur with this exponent; trail: 0 none,1 fire+smoke,2 glow
            public bool moving;
            public Vector3 moveFrom;
            public Vector3 moveTo;
            public float moveExp=1f;
            public int ease;   // 0 out-quad,1 linear,2 overshoot-out
            public int trail;
            /// <summary>
            /// Cleared by Release while the quad waits in the free stack.
            /// </summary>
            public bool alive;
        }
        /// <summary>
        /// Creates an inactive quad under this object with shadows, probes and motion vectors
        /// switched off. The caller decides when it joins live.
        /// </summary>
        FxQuad NewQuad()
        {
            var go=new GameObject("FxQuad");
            go.transform.SetParent(transform,false);
            var mf=go.AddComponent<MeshFilter>();
            mf.sharedMesh=QuadMesh;
            var r=go.AddComponent<MeshRenderer>();
            r.shadowCastingMode=ShadowCastingMode.Off;
            r.receiveShadows=false;
            r.lightProbeUsage=LightProbeUsage.Off;
            r.reflectionProbeUsage=ReflectionProbeUsage.Off;
            r.motionVectorGenerationMode=MotionVectorGenerationMode.ForceNoMotion;
            go.SetActive(false);
            return new FxQuad{go=go,t=go.transform,r=r,mpb=new MaterialPropertyBlock()};
        }
        /// <summary>
        /// Takes a quad from the free stack, creates one while under MaxQuads, or else takes
        /// live[0], the earliest spawn still running. dur is floored at 0.02 seconds so that
        /// elapsed/dur in Update never divides by zero. By default alpha runs from 1 to 0 with ease
        /// 0 (out-quad). The quad is already in live, so changes a caller makes right after this
        /// call apply from the next Update.
        /// </summary>
        public FxQuad Spawn(Material mat,Vector3 pos,Quaternion rot,Vector3 fromScale,Vector3 toScale,Color color,float dur)
        {
            FxQuad q;
            if(free.Count>0)q=free.Pop();
            else if(live.Count+free.Count<MaxQuads)q=NewQuad();
            else
            {
                // pool exhausted: evict the oldest so current effects still play
                q=live[0];
                live.RemoveAt(0);
            }
            q.r.sharedMaterial=mat;
            q.t.SetPositionAndRotation(pos,rot);
            q.t.localScale=fromScale;
            q.start=Time.time;
            q.delay=0;
            q.dur=Mathf.Max(0.02f,dur);
            q.fromScale=fromScale;
            q.toScale=toScale;
            q.fromAlpha=1f;
            q.toAlpha=0f;
            q.fadeIn=0f;
            q.fadeOut=0f;
            q.color=color;
            q.billboard=false;
            q.follow=null;
            q.followOffset=Vector3.zero;
            q.baseRot=rot;
            q.spinFrom=0f;
            q.spinTo=0f;
            q.moving=false;
            q.ease=0;
            q.trail=0;
            q.alive=true;
            ApplyColor(q,q.fromAlpha);
            q.go.SetActive(true);
            live.Add(q);
            return q;
        }
        private static void ApplyColor(FxQuad q,float alpha)
        {
            // multiply alpha onto the emitter tint so every emitter keeps its own hue
            var c=q.color;
            c.a*=alpha;
            q.mpb.SetColor(BaseColorId,c);
            // The block overrides only _BaseColor on this one renderer, so quads sharing a
            // material keep their own colors without copying the material.
            q.r.SetPropertyBlock(q.mpb);
        }
        /// <summary>
        /// Removes by index, so a caller looping over live must walk backwards. Clearing follow
        /// drops the reference to the followed transform while the quad sits idle.
        /// </summary>
        void Release(int index)
        {
            var q=live[index];
            live.RemoveAt(index);
            q.alive=false;
            q.follow=null;
            q.go.SetActive(false);
            free.Push(q);
        }
        #region Particle emitters

        public ParticleSystem Sparks{get;private set;}
        public ParticleSystem Glow{get;private set;}
        public ParticleSystem SmokeFx{get;private set;}
        public ParticleSystem Stars{get;private set;}
        public ParticleSystem Fire{get;private set;}
        public ParticleSystem Debris{get;private set;}
        public ParticleSystem Streaks{get;private set;}

        /// <summary>
        /// Builds a shared emitter that never emits on its own: emission and shape are off, so
        /// particles appear only through Emit. It is stopped and cleared first because
        /// main.duration cannot be changed while the system plays. It is then left looping in world
        /// space, so emitted particles keep simulating where they were placed.
        /// </summary>
        ParticleSystem MakeEmitter(string name,Material mat,bool stretched,
            float gravity,float sizeEnd,int max,
            float lengthScale=1.6f,float velocityScale=0.04f,float spin=0f)
        {
            var go=new GameObject(name);
            go.transform.SetParent(transform,false);
            var ps=go.AddComponent<ParticleSystem>();
            ps.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            var main=ps.main;
            main.playOnAwake=false;
            main.loop=true;
            main.duration=1f;
            main.simulationSpace=ParticleSystemSimulationSpace.World;
            main.scalingMode=ParticleSystemScalingMode.Hierarchy;
            main.maxParticles=max;
            main.gravityModifier=gravity;
            main.startLifetime=1f;
            main.startSpeed=0f;
            main.startSize=1f;
            var emission=ps.emission;emission.enabled=false;
            var shape=ps.shape;shape.enabled=false;
            var col=ps.colorOverLifetime;
            col.enabled=true;
            var gr=new Gradient();
            // Alpha over lifetime multiplies each particle's start color: full at birth, 0.85 at
            // 45 percent of life, zero at death. RGB stays white, so the tint passed to Emit is
            // kept.
            gr.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},
                new[]{new GradientAlphaKey(1,0),new GradientAlphaKey(0.85f,0.45f),new GradientAlphaKey(0,1)});
            col.color=new ParticleSystem.MinMaxGradient(gr);
            var shp=ps.sizeOverLifetime;
            shp.enabled=true;
            // The size multiplier eases from 1 to sizeEnd over the particle's life and scales the
            // size passed to Emit. Smoke passes 2.2 so its puffs grow, while Stars passes 0 so
            // they shrink away.
            shp.size=new ParticleSystem.MinMaxCurve(1f,AnimationCurve.EaseInOut(0,1,1,sizeEnd));
            if(spin!=0f)
            {
                var rot=ps.rotationOverLifetime;
                rot.enabled=true;
                // Two constants make each particle pick a random rate between -spin and +spin
                // degrees per second, converted here to radians.
                rot.z=new ParticleSystem.MinMaxCurve(-spin*Mathf.Deg2Rad,spin*Mathf.Deg2Rad);
            }
            var r=go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial=mat;
            r.renderMode=stretched?ParticleSystemRenderMode.Stretch:ParticleSystemRenderMode.Billboard;
            // Stretched particles are drawn along their velocity, and lengthScale and
            // velocityScale set how long each streak looks. Streaks passes 6 for long streaks.
            if(stretched)
            {
                r.lengthScale=lengthScale;
                r.velocityScale=velocityScale;
            }
            r.shadowCastingMode=ShadowCastingMode.Off;
            r.receiveShadows=false;
            r.sortMode=ParticleSystemSortMode.None;
            ps.Play();
            return ps;
        }
        /// <summary>
        /// One reused struct, so emitting allocates nothing; every field it uses is overwritten on
        /// each call.
        /// </summary>
        ParticleSystem.EmitParams ep;
        /// <summary>
        /// Emits exactly one particle with its own position, velocity, size, lifetime, tint and
        /// rotation in degrees. applyShapeToPosition is off, so pos is used as the world position.
        /// A null emitter is ignored.
        /// </summary>
        public void Emit(ParticleSystem ps,Vector3 pos,Vector3 vel,float size,float life,Color color,float rotationDeg=0f)
        {
            if(ps==null)return;
            ep.position=pos;
            ep.velocity=vel;
            ep.startSize=size;
            ep.startLifetime=life;
            ep.startColor=color;
            ep.rotation=rotationDeg;
            ep.applyShapeToPosition=false;
            ps.Emit(ep,1);
        }
        #endregion
        #region Point lights

        /// <summary>
        /// Three reusable point lights; lightStart, lightDur and lightPeak are parallel arrays
        /// indexed by the same slot.
        /// </summary>
        readonly Light[] lights=new Light[3];
        readonly float[] lightStart=new float[3];
        readonly float[] lightDur=new float[3];
        readonly float[] lightPeak=new float[3];
        int nextLight;
        int qualityTier=-1;
        float qualityCheck;
        /// <summary>
        /// Re-reads the quality tier at most every two unscaled seconds. qualityCheck starts at
        /// zero, so the first call reads it. A flash takes the first light whose time has run out,
        /// or else the light with the least time left, which cuts that light's fade short. dur is
        /// floored at 0.05 to keep the division in Update finite. The intensity is stored as the
        /// peak that Update fades from.
        /// </summary>
        public void FlashLight(Vector3 pos,Color color,float intensity,float range,float dur)
        {
            if(Time.unscaledTime>qualityCheck)
            {
                qualityTier=GraphicsOptions.Level;
                qualityCheck=Time.unscaledTime+2f;
            }
            // skip the point light on low quality tiers
            if(qualityTier<=0)return;
            int slot=-1;
            var oldest=float.MaxValue;
            for(var i=0;i<lights.Length;i++)
            {
                var left=lightStart[i]+lightDur[i]-Time.time;
                if(left<=0f){slot=i;break;}
                if(left<oldest){oldest=left;slot=i;}
            }
            // Round-robin fallback for when the scan picked no slot.
            if(slot<0)slot=nextLight++%lights.Length;
            var l=lights[slot];
            if(l==null)return;
            l.transform.position=pos+Vector3.up*0.8f;
            l.color=color;
            l.range=range;
            l.intensity=intensity;
            l.enabled=true;
            lightStart[slot]=Time.time;
            lightDur[slot]=Mathf.Max(0.05f,dur);
            lightPeak[slot]=intensity;
        }
        #endregion
        #region Sustained effects

        public enum JobKind { ArrowRain,Blizzard,PoisonCloud,BurningGround,DashTrail,ArcaneField }
        /// <summary>
        /// Pooled record for a timed area effect. next holds the time of the next spawn, and rate
        /// is spawns per second.
        /// </summary>
        class Job
        {
            public JobKind kind;
            public Vector3 pos;
            public float radius;
            public float until;
            public float next;
            public float rate;
            public Color color;
            public Transform follow;
        }
        readonly List<Job> jobs=new List<Job>(16);
        readonly Stack<Job> freeJobs=new Stack<Job>(16);
        /// <summary>
        /// next starts at the current time, so the first spawn happens on the next Update. rate is
        /// floored at one spawn per second. A duration of zero or less puts until at or before now,
        /// so Update removes the job before it ever runs.
        /// </summary>
        public void AddJob(JobKind kind,Vector3 pos,float radius,Color color,float duration,float ratePerSecond,Transform follow=null)
        {
            var j=freeJobs.Count>0?freeJobs.Pop():new Job();
            j.kind=kind;
            j.pos=pos;
            j.radius=radius;
            j.color=color;
            j.until=Time.time+duration;
            j.next=Time.time;
            j.rate=Mathf.Max(1f,ratePerSecond);
            j.follow=follow;
            jobs.Add(j);
        }
        /// <summary>
        /// Each call picks one random point on a flat disc of the given radius around the center
        /// and fires that kind's particles there. The center is the followed transform when one is
        /// set, else the stored position.
        /// </summary>
        void RunJob(Job j)
        {
            var center=j.follow!=null?j.follow.position:j.pos;
            var off=Random.insideUnitCircle*j.radius;
            var at=center+new Vector3(off.x,0f,off.y);
            switch(j.kind)
            {
                case JobKind.ArrowRain:
                    // Streaks start 9 units up and fall at 30 units per second for 0.30 seconds,
                    // so each one travels exactly 9 units and dies at ground level. The Streaks
                    // emitter has no gravity, so the path stays straight.
                    Emit(Streaks,at+Vector3.up*9f,Vector3.down*30f,0.14f,0.30f,Color.Lerp(j.color,Color.white,0.5f));
                    if(Random.value<0.5f)Emit(SmokeFx,at+Vector3.up*0.1f,Vector3.up*0.4f,0.6f,0.45f,new Color(0.55f,0.5f,0.42f,0.45f),Random.Range(0f,360f));
                    if(Random.value<0.4f)Emit(Sparks,at+Vector3.up*0.15f,Random.insideUnitSphere*2f+Vector3.up*2f,0.08f,0.25f,j.color);
                    break;
                case JobKind.Blizzard:
                    // An offset of (-1.5,6,-1.5) plus a velocity of (3,-12,3) over 0.5 seconds
                    // moves each streak by (1.5,-6,1.5), so the slanted streak ends on the chosen
                    // ground point.
                    Emit(Streaks,at+Vector3.up*6f+new Vector3(-1.5f,0,-1.5f),new Vector3(3f,-12f,3f),0.1f,0.5f,Color.Lerp(j.color,Color.white,0.6f));
                    if(Random.value<0.35f)Emit(SmokeFx,at+Vector3.up*0.3f,new Vector3(Random.Range(-0.5f,0.5f),0.2f,Random.Range(-0.5f,0.5f)),1.6f,1.2f,new Color(0.85f,0.95f,1f,0.35f),Random.Range(0f,360f));
                    break;
                case JobKind.PoisonCloud:
                    Emit(SmokeFx,at+Vector3.up*0.4f,new Vector3(Random.Range(-0.3f,0.3f),0.35f,Random.Range(-0.3f,0.3f)),Random.Range(1.4f,2.4f),1.6f,new Color(j.color.r*0.7f,j.color.g*0.9f,j.color.b*0.5f,0.5f),Random.Range(0f,360f));
                    if(Random.value<0.5f)Emit(Glow,at+Vector3.up*0.2f,Vector3.up*0.8f,0.18f,1.0f,j.color);
                    break;
                case JobKind.BurningGround:
                    Emit(Fire,at+Vector3.up*0.1f,Vector3.up*Random.Range(1f,2f),Random.Range(0.4f,0.8f),0.55f,new Color(1f,0.55f,0.2f,0.9f),Random.Range(-15f,15f));
                    if(Random.value<0.3f)Emit(Glow,at+Vector3.up*0.3f,Vector3.up*1.5f+Random.insideUnitSphere*0.4f,0.06f,1.0f,new Color(1f,0.6f,0.2f));
                    break;
                case JobKind.DashTrail:
                    // Uses center rather than the random point on the disc, so the glow stays
                    // within 0.3 units of a spot 0.9 above the followed transform.
                    Emit(Glow,center+Vector3.up*0.9f+Random.insideUnitSphere*0.3f,Vector3.zero,Random.Range(0.5f,0.9f),0.3f,new Color(j.color.r,j.color.g,j.color.b,0.6f));
                    break;
                case JobKind.ArcaneField:
                    Emit(Glow,at+Vector3.up*0.1f,Vector3.up*Random.Range(0.8f,1.6f),0.12f,0.8f,j.color);
                    break;
            }
        }
        #endregion
        #region Afterimage ghosts

        // three pooled ghost instances; each re-bakes the skinned meshes on spawn
        readonly Ghost[] ghosts=new Ghost[3];
        int nextGhost;
        Material ghostMat;
        class Ghost
        {
            public GameObject root;
            public readonly List<MeshRenderer> parts=new List<MeshRenderer>();
            public readonly List<Mesh> meshes=new List<Mesh>();
            public float start;
            public float dur;
            public Color color;
            public bool alive;
            public MaterialPropertyBlock mpb=new MaterialPropertyBlock();
        }
        /// <summary>
        /// Caches each source's skinned renderers, inactive ones included. An entry is rescanned
        /// when any renderer in it has been destroyed, and the whole cache is cleared on scene
        /// load.
        /// </summary>
        readonly Dictionary<Transform,SkinnedMeshRenderer[]> smrCache=new Dictionary<Transform,SkinnedMeshRenderer[]>();
        /// <summary>
        /// Uses the ghost slots in turn, so a fourth spawn replaces the oldest ghost even if it is
        /// still fading. It takes up to 24 enabled, active renderers that have a mesh. For each, it
        /// bakes the current pose into that part's reused mesh and places the part at the
        /// renderer's world position and rotation. Parts left over from a larger earlier source are
        /// hidden.
        /// </summary>
        public void SpawnGhost(Transform source,Color tint,float duration)
        {
            if(source==null)return;
            if(!smrCache.TryGetValue(source,out var smrs)||smrs==null||HasNull(smrs))
            {
                smrs=source.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                smrCache[source]=smrs;
            }
            if(smrs.Length==0)return;
            if(ghostMat==null)ghostMat=VfxFactory.Textured(VfxFactory.Additive,VfxFactory.WhiteTex);
            var g=ghosts[nextGhost%ghosts.Length];
            nextGhost++;
            if(g==null)
            {
                g=new Ghost{root=new GameObject("Ghost")};
                g.root.transform.SetParent(transform,false);
                // nextGhost has already been advanced, so the slot just read is nextGhost-1.
                ghosts[(nextGhost-1)%ghosts.Length]=g;
            }
            var used=0;
            for(var i=0;i<smrs.Length&&used<24;i++)
            {
                var smr=smrs[i];
                if(smr==null||!smr.enabled||!smr.gameObject.activeInHierarchy||smr.sharedMesh==null)continue;
                if(used>=g.parts.Count)
                {
                    var part=new GameObject("Part");
                    part.transform.SetParent(g.root.transform,false);
                    var mf=part.AddComponent<MeshFilter>();
                    var mesh=new Mesh{name="GhostMesh"};
                    // Marked dynamic because the mesh is baked again each time the slot is reused.
                    mesh.MarkDynamic();
                    mf.sharedMesh=mesh;
                    var r=part.AddComponent<MeshRenderer>();
                    r.sharedMaterial=ghostMat;
                    r.shadowCastingMode=ShadowCastingMode.Off;
                    r.receiveShadows=false;
                    g.parts.Add(r);
                    g.meshes.Add(mesh);
                }
                var renderer=g.parts[used];
                renderer.sharedMaterial=ghostMat;
                // Passing true bakes the renderer's scale into the vertices, which is why the
                // part's own scale is reset to one.
                smr.BakeMesh(g.meshes[used],true);
                renderer.transform.SetPositionAndRotation(smr.transform.position,smr.transform.rotation);
                renderer.transform.localScale=Vector3.one;
                renderer.gameObject.SetActive(true);
                used++;
            }
            for(var i=used;i<g.parts.Count;i++)g.parts[i].gameObject.SetActive(false);
            g.start=Time.time;
            g.dur=Mathf.Max(0.05f,duration);
            g.color=new Color(tint.r,tint.g,tint.b,0.55f);
            g.alive=true;
            g.root.SetActive(true);
            SetGhostAlpha(g,1f);
        }
        static bool HasNull(SkinnedMeshRenderer[] a)
        {
            for(var i=0;i<a.Length;i++)if(a[i]==null)return true;
            return false;
        }
        /// <summary>
        /// Scales the ghost's base alpha by k and pushes one shared block to every active part;
        /// inactive parts are left alone.
        /// </summary>
        static void SetGhostAlpha(Ghost g,float k)
        {
            var c=g.color;
            c.a*=k;
            g.mpb.SetColor(BaseColorId,c);
            for(var i=0;i<g.parts.Count;i++)
            {
                if(g.parts[i].gameObject.activeSelf)g.parts[i].SetPropertyBlock(g.mpb);
            }
        }
        #endregion
        #region Soft approach ring on the current target

        Transform marker;
        MeshRenderer markerR;
        MaterialPropertyBlock markerMpb;
        /// <summary>
        /// Hides the ring when there is no live target and builds it on first need. The radius is
        /// 1.6 times the target's Y scale (at least 0.8), times 1.8 for bosses: a boss with scale 2
        /// gets 1.6×2×1.8 = 5.76. The ring breathes by ±6 percent at 6 radians per second, about
        /// one cycle every 1.05 seconds.
        /// </summary>
        void UpdateMarker()
        {
            var t=Targeting.HasLiveTarget?Targeting.Current:null;
            if(t==null)
            {
                if(marker!=null&&marker.gameObject.activeSelf)marker.gameObject.SetActive(false);
                return;
            }
            if(marker==null)
            {
                var go=new GameObject("TargetMarker");
                go.transform.SetParent(transform,false);
                var mf=go.AddComponent<MeshFilter>();
                mf.sharedMesh=QuadMesh;
                markerR=go.AddComponent<MeshRenderer>();
                markerR.sharedMaterial=VfxFactory.Textured(VfxFactory.Additive,VfxFactory.K("circle_02",VfxFactory.RingTex));
                markerR.shadowCastingMode=ShadowCastingMode.Off;
                markerR.receiveShadows=false;
                markerMpb=new MaterialPropertyBlock();
                marker=go.transform;
            }
            if(!marker.gameObject.activeSelf)marker.gameObject.SetActive(true);
            var radius=1.6f*Mathf.Max(0.8f,t.transform.localScale.y)*(t.def!=null&&t.def.isBoss?1.8f:1f);
            var breathe=1f+0.06f*Mathf.Sin(Time.time*6f);
            // Euler X of 90 lays the quad flat, Y turns it 40 degrees per second about world up,
            // and the 0.07 lift keeps it just above the ground.
            marker.SetPositionAndRotation(t.transform.position+Vector3.up*0.07f,Quaternion.Euler(90f,Time.time*40f,0f));
            marker.localScale=Vector3.one*radius*breathe;
            // Bosses take precedence over elites; tint alpha falls from 0.9 (boss) to 0.85 (elite)
            // to 0.75 (ordinary target).
            var tint=t.def!=null&&t.def.isBoss?new Color(1f,0.35f,0.25f,0.9f)
                :t.IsElite?new Color(1f,0.75f,0.3f,0.85f):new Color(1f,0.3f,0.25f,0.75f);
            markerMpb.SetColor(BaseColorId,tint);
            markerR.SetPropertyBlock(markerMpb);
        }
        #endregion
        /// <summary>
        /// Rebinds every emitter's material from the current library and records that library in
        /// builtWith, so Update can tell when it changes. Clearing ghostMat makes the next
        /// SpawnGhost build it again, and an existing marker is rebound here.
        /// </summary>
        void ApplyEmitterMaterials()
        {
            builtWith=VfxFactory.Library;
            var add=VfxFactory.Additive;
            var alpha=VfxFactory.Alpha;
            SetMat(Sparks,VfxFactory.Textured(add,VfxFactory.K("circle_05",VfxFactory.SoftCircle)));
            SetMat(Glow,VfxFactory.Textured(add,VfxFactory.K("star_05",VfxFactory.SoftCircle)));
            SetMat(SmokeFx,VfxFactory.Textured(alpha,VfxFactory.K("smoke_04",VfxFactory.Smoke)));
            SetMat(Stars,VfxFactory.Textured(add,VfxFactory.K("star_06",VfxFactory.SparkTex)));
            SetMat(Fire,VfxFactory.Textured(add,VfxFactory.K("muzzle_02",VfxFactory.SoftCircle)));
            SetMat(Debris,VfxFactory.Textured(alpha,VfxFactory.K("dirt_01",VfxFactory.Smoke)));
            SetMat(Streaks,VfxFactory.Textured(add,VfxFactory.K("circle_05",VfxFactory.SoftCircle)));
            ghostMat=null;
            if(markerR!=null)markerR.sharedMaterial=VfxFactory.Textured(add,VfxFactory.K("circle_02",VfxFactory.RingTex));
        }
        static void SetMat(ParticleSystem ps,Material m)
        {
            if(ps!=null)ps.GetComponent<ParticleSystemRenderer>().sharedMaterial=m;
        }
        VfxLibrary builtWith;
        #region Lifecycle

        /// <summary>
        /// A second instance destroys itself and returns before subscribing or building anything.
        /// Emitters are created without materials and bound right after by ApplyEmitterMaterials.
        /// </summary>
        void Awake()
        {
            if(Instance!=null&&Instance!=this)
            {
                Destroy(gameObject);
                return;
            }
            Instance=this;
            // Arguments in order: stretched, gravity, size at end of life, max particles, length
            // scale, velocity scale, spin range. Negative gravity makes Smoke and Fire drift
            // upward, while Debris falls fast.
            Sparks=MakeEmitter("Sparks",null,true,0.9f,0.2f,400,1.8f,0.045f,0f);
            Glow=MakeEmitter("Glow",null,false,0f,0.1f,400,1.6f,0.04f);
            SmokeFx=MakeEmitter("Smoke",null,false,-0.02f,2.2f,220,1.6f,0.04f,40f);
            Stars=MakeEmitter("Stars",null,false,0f,0f,120,1.6f,0.04f,90f);
            Fire=MakeEmitter("Fire",null,false,-0.25f,0.2f,300,1.6f,0.04f,20f);
            Debris=MakeEmitter("Debris",null,false,2.2f,0.6f,160,1.6f,0.04f,180f);
            Streaks=MakeEmitter("Streaks",null,true,0f,1f,300,6f,0.02f);
            ApplyEmitterMaterials();
            for(var i=0;i<lights.Length;i++)
            {
                var go=new GameObject("FlashLight"+i);
                go.transform.SetParent(transform,false);
                var l=go.AddComponent<Light>();
                l.type=LightType.Point;
                l.shadows=LightShadows.None;
                l.enabled=false;
                l.renderMode=LightRenderMode.Auto;
                lights[i]=l;
            }
            UnityEngine.SceneManagement.SceneManager.sceneLoaded+=OnSceneLoaded;
        }
        void OnDestroy()
        {
            // Unsubscribes so the static sceneLoaded event no longer holds this object.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded-=OnSceneLoaded;
            if(Instance==this)Instance=null;
        }

        void OnSceneLoaded(UnityEngine.SceneManagement.Scene s,UnityEngine.SceneManagement.LoadSceneMode m)
        {
            ReleaseAll();
        }

        /// <summary>
        /// Releases from the back because Release removes by index. Zeroing lightDur makes
        /// FlashLight treat every slot as expired.
        /// </summary>
        public void ReleaseAll()
        {
            for(var i=live.Count-1;i>=0;i--)Release(i);
            jobs.Clear();
            for(var i=0;i<ghosts.Length;i++)
            {
                if(ghosts[i]!=null)
                {
                    ghosts[i].alive=false;
                    ghosts[i].root.SetActive(false);
                }
            }
            for(var i=0;i<lights.Length;i++){if(lights[i]!=null){lights[i].enabled=false;lightDur[i]=0f;}}
            smrCache.Clear();
            foreach(var ps in new[]{Sparks,Glow,SmokeFx,Stars,Fire,Debris,Streaks})
                if(ps!=null)ps.Clear();
            if(marker!=null)marker.gameObject.SetActive(false);
        }

        /// <summary>
        /// First rebinds materials if the library was replaced by a non-null one. Then it advances
        /// quads, lights, jobs and ghosts, and updates the marker last. camRot falls back to
        /// identity when there is no main camera.
        /// </summary>
        void Update()
        {
            if(builtWith!=VfxFactory.Library&&VfxFactory.Library!=null)ApplyEmitterMaterials();
            var now=Time.time;
            var cam=Camera.main;
            var camRot=cam!=null?cam.transform.rotation:Quaternion.identity;
            // Walks backwards because finished quads are removed in place. A quad whose object was
            // destroyed elsewhere is simply dropped from live.
            for(var i=live.Count-1;i>=0;i--)
            {
                var q=live[i];
                if(q.go==null)
                {
                    live.RemoveAt(i);
                    continue;
                }
                var elapsed=now-q.start-q.delay;
                if(elapsed<0f)
                {
                    ApplyColor(q,0f);
                    continue;
                }
                // k is linear progress clamped to 0..1, and e is its eased form used for scale and
                // spin.
                var k=Mathf.Clamp01(elapsed/q.dur);
                float e;
                switch(q.ease)
                {
                    case 1:
                        e=k;
                        break;
                    case 2:
                    {
                        // Overshoot: with j=k-1, e is 0 at k=0 and 1 at k=1, but it is 1.025 at
                        // k=0.5 and peaks near 1.053 around k=0.64. Scale therefore briefly passes
                        // toScale.
                        var j=k-1f;
                        e=1f+2.2f*j*j*j+1.2f*j*j;
                        break;
                    }
                    default:
                        // Out-quad: a fast start and a slow end, so k=0.5 gives e=0.75.
                        e=1f-(1f-k)*(1f-k);
                        break;
                }
                // Unclamped, so the overshoot ease can push past toScale.
                q.t.localScale=Vector3.LerpUnclamped(q.fromScale,q.toScale,e);
                if(q.moving)
                {
                    // Movement uses k raised to moveExp, not the ease. With moveExp 2 the quad is
                    // a quarter of the way along at half time and speeds up toward moveTo. A
                    // moving quad ignores follow.
                    var tm=Mathf.Pow(k,q.moveExp);
                    q.t.position=Vector3.LerpUnclamped(q.moveFrom,q.moveTo,tm);
                    if(q.trail==1)
                    {
                        Emit(Fire,q.t.position+Random.insideUnitSphere*0.3f,Random.insideUnitSphere*0.6f,
                            Random.Range(0.7f,1.3f),0.35f,new Color(1f,0.6f,0.25f,0.9f),Random.Range(0f,360f));
                        if(Random.value<0.5f)Emit(SmokeFx,q.t.position,Vector3.up*0.3f,
                            1.2f,0.6f,new Color(0.15f,0.12f,0.10f,0.5f),Random.Range(0f,360f));
                    }
                    else if(q.trail==2)
                    {
                        Emit(Glow,q.t.position,Random.insideUnitSphere*0.4f,0.35f,0.3f,q.color);
                    }
                }
                else if(q.follow!=null)
                {
                    q.t.position=q.follow.position+q.followOffset;
                }
                // Mathf.Lerp clamps e, so the overshoot ease never over-spins.
                var spin=Mathf.Lerp(q.spinFrom,q.spinTo,e);
                if(q.billboard)q.t.rotation=camRot*Quaternion.Euler(0,0,spin);
                else if(q.spinFrom!=0f||q.spinTo!=0f)q.t.rotation=q.baseRot*Quaternion.Euler(0,0,spin);
                // Alpha follows linear progress and the fades multiply it. Example: with dur 1,
                // fadeOut 0.25 and elapsed 0.9, the fade-out factor is 0.1/0.25 = 0.4.
                var alphaNow=Mathf.Lerp(q.fromAlpha,q.toAlpha,k);
                if(q.fadeIn>0f)alphaNow*=Mathf.Clamp01(elapsed/q.fadeIn);
                if(q.fadeOut>0f)alphaNow*=Mathf.Clamp01((q.dur-elapsed)/q.fadeOut);
                ApplyColor(q,alphaNow);
                // Final values are written first; Release then hides the quad at once.
                if(k>=1f)Release(i);
            }
            for(var i=0;i<lights.Length;i++)
            {
                var l=lights[i];
                if(l==null||!l.enabled)continue;
                // Quadratic fade: halfway through, the intensity is a quarter of the peak.
                var k=(now-lightStart[i])/lightDur[i];
                if(k>=1f)l.enabled=false;
                else l.intensity=lightPeak[i]*(1f-k)*(1f-k);
            }
            for(var i=jobs.Count-1;i>=0;i--)
            {
                var j=jobs[i];
                // Expired jobs go back to freeJobs for reuse. DashTrail also ends once its
                // followed transform is gone.
                if(now>=j.until||(j.kind==JobKind.DashTrail&&j.follow==null))
                {
                    jobs.RemoveAt(i);
                    freeJobs.Push(j);
                    continue;
                }
                var spawned=0;
                // Catches up on missed spawns, but runs at most 8 per job per frame. After a
                // one-second hitch at rate 20, the backlog of 20 drains over about three frames.
                while(j.next<=now&&spawned++<8)
                {
                    RunJob(j);
                    j.next+=1f/j.rate;
                }
            }
            for(var i=0;i<ghosts.Length;i++)
            {
                var g=ghosts[i];
                if(g==null||!g.alive)continue;
                // A ghost's alpha falls linearly from its 0.55 base to zero over dur, and then the
                // ghost is hidden.
                var k=(now-g.start)/g.dur;
                if(k>=1f)
                {
                    g.alive=false;
                    g.root.SetActive(false);
                }
                else SetGhostAlpha(g,1f-k);
            }
            UpdateMarker();
        }
        #endregion
    }
}
