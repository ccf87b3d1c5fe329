// Stand-in for the Gnomic engine's 3D camera: a perspective camera looking down -Z at the z = 0
// play plane, easing towards TargetPos, with a decaying shake, projecting world points to pixels.
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Gnomic.Graphics
{
    public class Camera3D
    {
        private const float FollowRate = 4f;

        private readonly IGraphicsDeviceService deviceService;
        private readonly Random random = new Random();
        private float shakeAmount;
        private float shakeTime;
        private float shakeDuration;
        private Vector3 shakeOffset;

        public Camera3D(IServiceProvider services)
        {
            deviceService = (IGraphicsDeviceService)services.GetService(typeof(IGraphicsDeviceService));
            FieldOfView = MathHelper.PiOver4;
            Position = new Vector3(0, 0, 30);
            TargetPos = Position;
        }

        public Vector3 Position { get; set; }
        public Vector3 TargetPos { get; set; }
        public float FieldOfView { get; set; }

        public float AspectRatio
        {
            get { return (float)ViewportSize.Width / Math.Max(1, ViewportSize.Height); }
        }

        public Matrix View
        {
            get
            {
                Vector3 eye = Position + shakeOffset;
                return Matrix.CreateLookAt(eye, new Vector3(eye.X, eye.Y, 0), Vector3.Up);
            }
        }

        public Matrix Projection
        {
            get { return Matrix.CreatePerspectiveFieldOfView(FieldOfView, AspectRatio, 0.1f, 1000f); }
        }

        public Matrix MatrixViewProj
        {
            get { return View * Projection; }
        }

        private Viewport ViewportSize
        {
            get
            {
                PresentationParameters pp = deviceService.GraphicsDevice.PresentationParameters;
                return new Viewport(0, 0, pp.BackBufferWidth, pp.BackBufferHeight);
            }
        }

        public void DoShake(float amount, float duration)
        {
            shakeAmount = Math.Max(shakeAmount * (1 - shakeTime / Math.Max(shakeDuration, 0.001f)), amount);
            shakeDuration = duration;
            shakeTime = 0;
        }

        public void Update(float dt)
        {
            Position += (TargetPos - Position) * Math.Min(1f, dt * FollowRate);
            shakeTime += dt;
            if (shakeTime < shakeDuration)
            {
                float s = shakeAmount * (1 - shakeTime / shakeDuration);
                shakeOffset = new Vector3((float)random.NextDouble() * 2 - 1, (float)random.NextDouble() * 2 - 1, 0) * s;
            }
            else
            {
                shakeOffset = Vector3.Zero;
            }
        }

        public Vector2 Project(Vector2 p)
        {
            Vector3 v = Project(new Vector3(p, 0));
            return new Vector2(v.X, v.Y);
        }

        public Vector3 Project(Vector3 p)
        {
            return Project(p, Matrix.Identity);
        }

        /// <summary>Pixel position (x, y) and depth (z) of p.</summary>
        public Vector3 Project(Vector3 p, Matrix world)
        {
            return ViewportSize.Project(p, Projection, View, world);
        }
    }
}
