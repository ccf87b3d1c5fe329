// Stand-in for the Gnomic engine's 2D skeletal clip animation (Gnomic.Anim). Clip art is not
// available, so a Clip made with new Clip() is a placeholder: every animation name asked for exists
// with a short fixed duration and plays, loops and finishes; every joint looked up exists at the
// entity's origin.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Gnomic.Anim
{
    public enum AnimPlayingState { Stopped, Playing, Finished }

    public class Clip
    {
        internal const float PlaceholderDuration = 0.5f;
        internal const int FramesPerSecond = 20;

        readonly List<string> joints = new List<string> { "root" };

        public Clip()
        {
            AnimSet = new ClipAnimSet(this);
            AnimSet.GetOrAdd("default");
        }

        public ClipAnimSet AnimSet { get; set; }
        public List<ClipJointPhysics> Physics { get; set; }

        internal int JointCount { get { return joints.Count; } }

        /// <summary>Loads the clip's textures; a placeholder clip has none.</summary>
        public void Init(ContentManager content, string path)
        {
        }

        internal int FindOrAddJoint(string name)
        {
            int id = joints.IndexOf(name);
            if (id < 0)
            {
                joints.Add(name);
                id = joints.Count - 1;
            }
            return id;
        }

        public void RemoveJointAnims<T>() where T : JointAnim
        {
            foreach (ClipAnim anim in AnimSet.Anims)
                anim.JointAnims.RemoveAll(j => j is T);
        }

        public static void SetJointAnimColours(ClipAnim anim, Color c, object x)
        {
            foreach (JointAnim j in anim.JointAnims)
            {
                var colour = j as JointAnimColour;
                if (colour != null && colour.Frames != null)
                    foreach (JointAnimColour.Frame f in colour.Frames)
                    {
                        f.R = c.R;
                        f.G = c.G;
                        f.B = c.B;
                        f.A = c.A;
                    }
            }
        }
    }

    public class ClipAnim
    {
        public ClipAnim()
        {
            JointAnims = new List<JointAnim>();
            DurationInSeconds = Clip.PlaceholderDuration;
        }

        public string Name { get; set; }
        public float DurationInSeconds { get; set; }
        public List<JointAnim> JointAnims { get; set; }
        public bool MustComplete { get; set; }
    }

    public class ClipAnimSet
    {
        readonly Clip clip;
        readonly bool randomOrder;
        int next;

        public ClipAnimSet()
        {
            Anims = new List<ClipAnim>();
        }

        internal ClipAnimSet(Clip clip, bool randomOrder = false) : this()
        {
            this.clip = clip;
            this.randomOrder = randomOrder;
        }

        public List<ClipAnim> Anims { get; set; }

        /// <summary>The named animation; a placeholder clip makes any name it is asked for.</summary>
        public ClipAnim this[string name]
        {
            get { return string.IsNullOrEmpty(name) ? null : GetOrAdd(name); }
        }

        internal ClipAnim GetOrAdd(string name)
        {
            ClipAnim anim = Anims.Find(a => a.Name == name);
            if (anim == null)
            {
                anim = new ClipAnim { Name = name };
                Anims.Add(anim);
            }
            return anim;
        }

        public ClipAnimSet CreateSubSet(bool b, string[] names)
        {
            var set = new ClipAnimSet(clip, b);
            foreach (string n in names)
                if (!string.IsNullOrWhiteSpace(n))
                    set.Anims.Add(GetOrAdd(n.Trim()));
            return set;
        }

        /// <summary>The next animation of the set, in turn or (for random sets) at random.</summary>
        public ClipAnim GetNextAnim()
        {
            if (Anims.Count == 0)
                return null;
            int i = randomOrder ? Util.Rand.Next(Anims.Count) : next++ % Anims.Count;
            return Anims[i];
        }
    }

    public class ClipAnimInstance
    {
        internal float Time;
        bool looping;
        float speed = 1;

        public ClipAnim Anim { get; set; }
        public AnimPlayingState PlayingState { get; set; }
        public float SpeedModifier { get; set; } = 1;

        public float DurationInSeconds
        {
            get { return Anim != null ? Anim.DurationInSeconds : 0; }
        }

        internal void Play(ClipAnim anim, bool looping, float speed)
        {
            Anim = anim;
            this.looping = looping;
            this.speed = speed;
            Time = 0;
            PlayingState = AnimPlayingState.Playing;
        }

        internal void Update(float dt)
        {
            if (PlayingState != AnimPlayingState.Playing)
                return;
            Time += dt * speed * SpeedModifier;
            if (Time >= DurationInSeconds)
            {
                if (looping && DurationInSeconds > 0)
                    Time %= DurationInSeconds;
                else
                    SkipToEnd();
            }
        }

        internal void SetTime(float t)
        {
            Time = MathHelper.Clamp(t, 0, DurationInSeconds);
        }

        /// <summary>Shows the given frame of anim, held still.</summary>
        public void SetCurrentFrame(ClipAnim anim, int frame)
        {
            Anim = anim;
            SetTime(frame / (float)Clip.FramesPerSecond);
            PlayingState = AnimPlayingState.Stopped;
        }

        public void SkipToEnd()
        {
            Time = DurationInSeconds;
            PlayingState = AnimPlayingState.Finished;
        }
    }

    public class ClipInstance
    {
        /// <summary>The entity whose position, rotation and scale place the clip's root.</summary>
        internal Entities.ClipEntity3D Owner;
        /// <summary>Set when game code advanced the clip itself since the owner last did.</summary>
        internal bool AdvancedExternally;

        public ClipInstance(Clip clip)
        {
            Clip = clip;
            CurrentAnim = new ClipAnimInstance();
            if (clip.AnimSet.Anims.Count > 0)
                CurrentAnim.Play(clip.AnimSet.Anims[0], false, 1);
            JointStates = new ClipJointState[0];
            AbsoluteTransforms = new Transform2D[0];
            EnsureJoints();
        }

        public Clip Clip { get; set; }
        public ClipAnimInstance CurrentAnim { get; set; }
        public ClipJointState[] JointStates { get; set; }
        public Transform2D[] AbsoluteTransforms { get; set; }
        public bool FlipX { get; set; }

        /// <summary>Called with (jointId, collisionId, enable) when an animation switches a joint's body; placeholder clips have none.</summary>
        public Action<int, int, bool> OnPhysicsStateChanged { get; set; }

        public int FindJointId(string name)
        {
            int id = Clip.FindOrAddJoint(name);
            EnsureJoints();
            return id;
        }

        public void Play(ClipAnim anim, bool looping = false, float speed = 1)
        {
            if (anim != null)
                CurrentAnim.Play(anim, looping, speed);
        }

        public void Play(string anim, bool looping = false, float speed = 1)
        {
            Play(Clip.AnimSet[anim], looping, speed);
        }

        public void SetRelativeTimePosition(float t)
        {
            CurrentAnim.SetTime(t * CurrentAnim.DurationInSeconds);
        }

        public void Update(float dt)
        {
            if (dt > 0)
                AdvancedExternally = true;
            Advance(dt);
        }

        internal void Advance(float dt)
        {
            CurrentAnim.Update(dt);
            ComputeAbsoluteTransforms();
        }

        /// <summary>Places every joint at the clip's root (the owning entity's position), turned by its own rotation.</summary>
        public void ComputeAbsoluteTransforms()
        {
            EnsureJoints();
            Vector2 pos = Vector2.Zero, scale = Vector2.One;
            float rot = 0;
            if (Owner != null)
            {
                // Clip units are pixels with Y down; the world is metres with Y up.
                pos = Owner.Position;
                rot = Owner.Rotation;
                scale = Owner.Scale * new Vector2(1, -1) / Entities.ClipEntity3D.PIXELS_PER_METER;
            }
            for (int i = 0; i < JointStates.Length; i++)
            {
                Transform2D t = AbsoluteTransforms[i];
                t.Pos = pos;
                t.Rot = rot + JointStates[i].Transform.Rot;
                t.Scale = scale;
            }
        }

        void EnsureJoints()
        {
            int n = Clip.JointCount;
            if (JointStates.Length >= n)
                return;
            int old = JointStates.Length;
            var states = JointStates;
            var abs = AbsoluteTransforms;
            Array.Resize(ref states, n);
            Array.Resize(ref abs, n);
            for (int i = old; i < n; i++)
            {
                states[i] = new ClipJointState();
                abs[i] = new Transform2D();
            }
            JointStates = states;
            AbsoluteTransforms = abs;
            ComputeAbsoluteTransforms();
        }
    }

    public class Transform2D
    {
        public Vector2 Pos;
        public float Rot;
        public Vector2 Scale = Vector2.One;

        /// <summary>p (in the joint's units, mirrored by s) taken through this transform.</summary>
        public Vector2 TransformPoint(Vector2 p, Vector2 s)
        {
            Vector2 local = p * s * Scale;
            float c = (float)Math.Cos(Rot), sn = (float)Math.Sin(Rot);
            return Pos + new Vector2(local.X * c - local.Y * sn, local.X * sn + local.Y * c);
        }
    }

    public class ClipJointState
    {
        public Transform2D Transform = new Transform2D();
    }

    public class JointAnim
    {
        public string JointName;
        public bool IsLooping;

        internal ClipAnim Anim;

        public void Init(object a, ClipAnim anim, string s)
        {
            Anim = anim;
        }
    }

    public class JointAnimColour : JointAnim
    {
        public Frame[] Frames;

        public class Frame
        {
            public byte R;
            public byte G;
            public byte B;
            public byte A;
        }
    }

    public class ClipBodyShape
    {
        public List<Vector2[]> Polygons = new List<Vector2[]>();
    }

    public class ClipJointPhysics
    {
        public int JointId;
        public List<ClipBodyShape> BodyShapes = new List<ClipBodyShape>();
    }
}
