namespace SquareHeroes.PostProcess
{
#region Using Statements

using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Gnomic.IO;
using Gnomic;
using Gnomic.Util;
using Gnomic.Entities;
using System.Collections.Generic;

#endregion

/// <summary>
/// Owns the full-screen post-processing chain: scene into renderTarget0, distortion sprites and
/// particles into renderTarget1, distort into renderTarget2, bloom extract and two blur passes at
/// half size, then combine to the back buffer.
/// </summary>
public class PostProcessManager
{
    /// <summary>
    /// Fixed pool size; ActivateDistortionSprite returns null once all six are active.
    /// </summary>
    private const int MAX_WARP_SPRITE_DISTORTERS = 6;
    private LevelScreen screen;

    private SpriteBatch spriteBatch;
    int screenWidth;
    int screenHeight;

    bool isInitialised;

    // Effect parameter arrays.
    float[] sampleWeights = new float[15];
    Vector2[] sampleOffsets = new Vector2[15];

    private RenderTarget2D renderTarget0;
    private RenderTarget2D renderTarget1;
    private RenderTarget2D renderTarget2;

    private RenderTarget2D renderTargetBlur1;
    private RenderTarget2D renderTargetBlur2;

    private Effect bloomExtractEffect;
    private Effect bloomCombineEffect;
    private Effect gaussianBlurEffect;
    private Effect distortEffect;

    private Texture2D warpTex;
    private Texture2D spiralTex;
    private Texture2D ringTex;

    bool bloomLerping;
    float bloomLerpAmt;
    float bloomLerpSpeed;
    int bloomSettingIdTarget;

    /// <summary>
    /// Setting the property snaps straight to the preset and does not stop a lerp already running,
    /// which will overwrite it on the next Update.
    /// </summary>
    protected int bloomSettingId;
    public int BloomSettingId
    {
        get { return bloomSettingId; }
        set 
        {
            bloomSettingId = value;
            if (bloomSettings == null)
                bloomSettings = new BloomSettings();
            bloomSettings.SetFrom(BloomSettings.PresetSettings[bloomSettingId]);
        }
    }
    protected BloomSettings bloomSettings;
    BloomSettings bloomSettingSource = new BloomSettings();

    List<WarpSpriteDistorter> spriteDistorters = new List<WarpSpriteDistorter>();
    List<DistortionEmitter> particleDistorters = new List<DistortionEmitter>();
    List<DistortionEmitter> particleDistortersToRemove = new List<DistortionEmitter>();

    /// <summary>
    /// Does nothing until Update has created bloomSettings. Calling again with the same target
    /// while lerping keeps the current progress and only changes speed; a new target restarts from
    /// the current blended values.
    /// </summary>
    public void BloomLerpTo(int settingId, float speed)
    {
        if (this.bloomSettings == null)
            return;

        // Snapshotting the live settings as the source means a retarget mid-blend starts from
        // where it is now, so there is no visible jump.
        if (!bloomLerping || settingId != bloomSettingIdTarget)
        {
            bloomLerpAmt = 0f;
            bloomSettingSource.SetFrom(bloomSettings);            
        }

        // Speed is in blend units per second: 0.5 takes two seconds to reach the target.
        bloomLerpSpeed = speed;
        bloomSettingIdTarget = settingId;            
        bloomLerping = true;
    }

    public void AddParticleDistorter(DistortionEmitter distortEmitter)
    {
        lock (particleDistorters)
        {
            particleDistorters.Add(distortEmitter);
        }
    }
    /// <summary>
    /// Removal is deferred to Update so the list is never changed while it is being enumerated for
    /// update or draw.
    /// </summary>
    public void RemoveParticleDistorter(DistortionEmitter distortEmitter)
    {
        particleDistortersToRemove.Add(distortEmitter);
    }

    private bool IsWarpDistorterAvail(WarpSpriteDistorter w)
    {
        return !w.IsActive;
    }

    /// <summary>
    /// Returns null when every pooled distorter is busy, so callers must handle a missing sprite.
    /// Must run after Initialise, since the textures and pool are created there.
    /// </summary>
    public WarpSpriteDistorter ActivateDistortionSprite(Vector2 worldPos, float screenHeightScale, float life, DistortSpriteType type)
    {
        // Find a non-active warp distorter. 
        var w = spriteDistorters.Find(IsWarpDistorterAvail);

        if (w == null)
            return null;

        w.Life = life;
        w.IsActive = true;
        w.LifeLeft = life;

        switch (type)
        {
            case DistortSpriteType.Warp:
                w.Texture = warpTex;
                w.UpdateState = WarpSpriteDistorter.ScaleInOut;
                break;
            case DistortSpriteType.Ring:
                w.Texture = ringTex;
                w.UpdateState = WarpSpriteDistorter.ScaleOutAndFade;
                break;
            case DistortSpriteType.Spiral:
                w.Texture = spiralTex;
                w.UpdateState = WarpSpriteDistorter.WinkInRotateWinkOut;
                break;
        }
        w.Color = Color.White;
        // Centres the sprite on its texture, e.g. a 256x256 texture gives an offset of (128, 128).
        w.Offset = new Vector2(w.Texture.Width, w.Texture.Height) * 0.5f;
        w.WorldPos = worldPos;
        // screenHeightScale is a fraction of screen height: 0.5 on a 720-pixel screen with a
        // 256-pixel texture gives a scale of about 1.41. Scale starts at zero and the update state
        // grows it.
        w.TargetScale = new Vector2(screenHeightScale * screen.ParentGame.ScreenHeight / w.Texture.Height);
        w.Scale = Vector2.Zero;
        w.ScreenPos = screen.Camera3D.Project(worldPos);

        return w;
    }

    /// <summary>
    /// Bails out without setting isInitialised if the device is unusable, so PreDraw retries on a
    /// later frame.
    /// </summary>
    public void Initialise(LevelScreen screen)
    {
        this.screen = screen;

        // if graphics device is disposed or not ready, don't initialise the bloom
        if (screen.ParentGame.GraphicsDevice.IsDisposed || screen.ParentGame.GraphicsDevice.GraphicsDeviceStatus != GraphicsDeviceStatus.Normal)
            return;

        isInitialised = true;

        spriteBatch = screen.ParentGame.SpriteBatch;
        screenWidth = screen.ParentGame.ScreenWidth;
        screenHeight = screen.ParentGame.ScreenHeight;
        // Paired with the unsubscribe in Deinitialize; without it the game keeps this manager
        // alive.
        screen.ParentGame.OnScreenSizeChanged += OnScreenSizeChanged;
        CreateRenderTargets(screenWidth, screenHeight);

        ContentManager content = screen.ParentGame.Content;
        distortEffect = content.Load<Effect>("FX/Distort");
        bloomExtractEffect = content.Load<Effect>("FX/BloomExtract");
        bloomCombineEffect = content.Load<Effect>("FX/BloomCombine");
        gaussianBlurEffect = content.Load<Effect>("FX/GaussianBlur");

        warpTex = content.Load<Texture2D>("UI/warpy_nm");
        ringTex = content.Load<Texture2D>("UI/ring_nm");
        spiralTex = content.Load<Texture2D>("UI/spiralFaded_nm");

        // Reached once: a failed device check returns above before isInitialised is set, so
        // PreDraw retries Initialise until the pool is built here.
        for (int i = 0; i < MAX_WARP_SPRITE_DISTORTERS; i++ )
        {
            spriteDistorters.Add(new WarpSpriteDistorter(screen));
        }
    }

    /// <summary>
    /// Only the stored size changes; targets keep their old size until content is lost and they are
    /// recreated in PreDraw.
    /// </summary>
    private void OnScreenSizeChanged(int w, int h)
    {
        screenWidth = w;
        screenHeight = h;
    }

    private void CreateRenderTargets(int w, int h)
    {
        GraphicsDevice graphicsDevice = screen.ParentGame.GraphicsDevice;

        renderTarget0 = new RenderTarget2D(graphicsDevice, w, h, false, SurfaceFormat.Color, DepthFormat.Depth24);
        renderTarget1 = new RenderTarget2D(graphicsDevice, w, h, false, SurfaceFormat.Color, DepthFormat.Depth24);
        renderTarget2 = new RenderTarget2D(graphicsDevice, w, h, false, SurfaceFormat.Color, DepthFormat.Depth24);

        // Blur targets are half size; odd sizes round down, e.g. 1281 gives 640.
        renderTargetBlur1 = new RenderTarget2D(graphicsDevice, w / 2, h / 2, false, SurfaceFormat.Color, DepthFormat.Depth24);
        renderTargetBlur2 = new RenderTarget2D(graphicsDevice, w / 2, h / 2, false, SurfaceFormat.Color, DepthFormat.Depth24);
    }

    private void DisposeRenderTargets()
    {
        renderTarget0.Dispose();
        renderTarget1.Dispose();
        renderTarget2.Dispose();

        renderTargetBlur1.Dispose();
        renderTargetBlur2.Dispose();
    }

    /// <summary>
    /// Must run before the scene is drawn so the scene lands in renderTarget0 for PostDraw to read.
    /// </summary>
    public void PreDraw()
    {
        if (screen.ParentGame.GraphicsDevice.IsDisposed || screen.ParentGame.GraphicsDevice.GraphicsDeviceStatus != GraphicsDeviceStatus.Normal)
            return;

        if (!isInitialised)
            Initialise(screen);

        // Device loss wipes render target contents, so all targets are rebuilt at the current
        // stored size.
        if (renderTarget0.IsContentLost)
        {
            DisposeRenderTargets();
            CreateRenderTargets(screenWidth, screenHeight);
        }

        GraphicsDevice graphics = screen.ParentGame.GraphicsDevice;
        graphics.SetRenderTarget(renderTarget0);
        graphics.Clear(Color.Black);
    }

    /// <summary>
    /// Must follow PreDraw and the scene draw of the same frame.
    /// </summary>
    public void PostDraw()
    {
        if (GnomicGame.IsNoAvi || !isInitialised)
            return;

        GraphicsDevice graphics = screen.ParentGame.GraphicsDevice;
        
        graphics.SetRenderTarget(renderTarget1);
        // Mid-grey with full blue is the neutral normal-map value, so undistorted pixels leave the
        // scene unshifted.
        graphics.Clear(new Color(127, 127, 255, 255));

        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
        lock (spriteDistorters)
        {
            foreach (var w in spriteDistorters)
            {
                if (w.IsActive)
                    w.Draw(spriteBatch);
            }
        }
        spriteBatch.End();

        // draw distort particle emitters
        lock (particleDistorters)
        {
            foreach (var d in particleDistorters)
            {
                d.ForceDraw();
            }
        }

        graphics.SetRenderTarget(renderTarget2);
        // The distort and combine shaders read a second texture from sampler slot 1; here it is
        // the distortion map.
        graphics.Textures[1] = renderTarget1;

        int width = screenWidth;
        int height = screenHeight;
        int halfW = width / 2;
        int halfH = height / 2;

        // Pass 0: Distort
        DrawFullscreenQuad(renderTarget0, width, height, distortEffect);

        // Pass 1: draw to the first blur target at half resolution using a shader that extracts only the brightest parts of the image.        
        bloomExtractEffect.Parameters["BloomThreshold"].SetValue(bloomSettings.BloomThreshold);

        graphics.SetRenderTarget(renderTargetBlur1);
        DrawFullscreenQuad(renderTarget2, halfW, halfH, bloomExtractEffect);

        // Pass 2 & 3: Blur horizontally and vertically
        SetBlurEffectParameters(1.0f / (float)halfW, 0);

        graphics.SetRenderTarget(renderTargetBlur2);
        DrawFullscreenQuad(renderTargetBlur1, halfW, halfH, gaussianBlurEffect);

        // The second blur pass reads the horizontal result, so the two passes together give a
        // separable 2D blur.
        SetBlurEffectParameters(0, 1.0f / (float)halfH);

        graphics.SetRenderTarget(renderTargetBlur1);
        DrawFullscreenQuad(renderTargetBlur2, halfW, halfH, gaussianBlurEffect);

        // Pass 4: Combine
        graphics.SetRenderTarget(null);

        EffectParameterCollection parameters = bloomCombineEffect.Parameters;
        parameters["BloomIntensity"].SetValue(bloomSettings.BloomIntensity);
        parameters["BaseIntensity"].SetValue(bloomSettings.BaseIntensity);
        parameters["BloomSaturation"].SetValue(bloomSettings.BloomSaturation);
        parameters["BaseSaturation"].SetValue(bloomSettings.BaseSaturation);

        // Slot 1 now holds the distorted scene as the base image, blended with the blurred bloom
        // in slot 0.
        graphics.Textures[1] = renderTarget2;
        DrawFullscreenQuad(renderTargetBlur1, width, height, bloomCombineEffect);
    }

    void DrawFullscreenQuad(Texture2D texture, int width, int height, Effect effect)
    {
        spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullCounterClockwise, effect);

        spriteBatch.Draw(texture, new Rectangle(0, 0, width, height), Color.White);
        spriteBatch.End();
    }

    public void Update(float dt)
    {
        // Update warp distorters.
        lock (spriteDistorters)
        {
            foreach (var w in spriteDistorters)
            {
                if (w.IsActive)
                    w.Update(dt);
            }
        }

        // Update particle distorters.
        lock (particleDistorters)
        {
            foreach (var d in particleDistorters)
            {
                d.Update(dt);
            }
            lock (particleDistortersToRemove)
            {
                if (particleDistortersToRemove.Count > 0)
                {
                    foreach (var d in particleDistortersToRemove)
                    {
                        particleDistorters.Remove(d);
                    }
                    particleDistortersToRemove.Clear();
                }
            }
        }

        // Create new default bloom settings if we have none.
        if (bloomSettings == null)
        {
            bloomSettings = new BloomSettings();
            bloomSettings.SetFrom(BloomSettings.PresetSettings[BloomSettings.Default]);
        }

        if (bloomLerping)
        {
            // Progress is eased with SmoothStep so the blend starts and ends slowly.
            bloomLerpAmt += bloomLerpSpeed * dt;
            if (bloomLerpAmt >= 1)
            {
                bloomLerping = false;
                bloomSettings.SetFrom(BloomSettings.PresetSettings[bloomSettingIdTarget]);
                // Returning here skips the blended write, leaving the exact preset values.
                return;
            } 
            
            bloomSettings.SetLerping(bloomSettingSource, BloomSettings.PresetSettings[bloomSettingIdTarget], MathHelper.SmoothStep(0, 1, bloomLerpAmt));
        }
    }

    /// <summary>
    /// dx or dy is one texel in texture space along the blur axis, e.g. 1/640 for a 1280-wide
    /// screen.
    /// </summary>
    void SetBlurEffectParameters(float dx, float dy)
    {
        // Look up the bloom weight and offset effect parameters.
        EffectParameter weightsParameter = gaussianBlurEffect.Parameters["SampleWeights"];
        EffectParameter offsetsParameter = gaussianBlurEffect.Parameters["SampleOffsets"];

        // Look up how many samples our gaussian blur effect supports.
        int sampleCount = weightsParameter.Elements.Count;

        // If the sample size has changed, update arrays to match
        if (sampleCount != sampleWeights.Length)
        {
            sampleWeights = new float[sampleCount];
            sampleOffsets = new Vector2[sampleCount];
        }

        // The first sample always has a zero offset.
        sampleWeights[0] = ComputeGaussian(0);
        sampleOffsets[0] = new Vector2(0);

        // Maintain a sum of all the weighting values.
        float totalWeights = sampleWeights[0];

        // Add pairs of additional sample taps, positioned
        // along a line in both directions from the center.
        for (int i = 0; i < sampleCount / 2; i++)
        {
            // Store weights for the positive and negative taps.
            float weight = ComputeGaussian(i + 1);

            sampleWeights[i * 2 + 1] = weight;
            sampleWeights[i * 2 + 2] = weight;

            totalWeights += weight * 2;

            // To get the maximum amount of blurring from a limited number of
            // pixel shader samples, we take advantage of the bilinear filtering
            // hardware inside the texture fetch unit. If we position our texture
            // coordinates exactly halfway between two texels, the filtering unit
            // will average them for us, giving two samples for the price of one.
            // This allows us to step in units of two texels per sample, rather
            // than just one at a time. The 1.5 offset kicks things off by
            // positioning us nicely in between two texels.
            float sampleOffset = i * 2 + 1.5f;

            Vector2 delta = new Vector2(dx, dy) * sampleOffset;

            // Store texture coordinate offsets for the positive and negative taps.
            sampleOffsets[i * 2 + 1] = delta;
            sampleOffsets[i * 2 + 2] = -delta;
        }

        // Normalize the list of sample weightings, so they will always sum to one.
        for (int i = 0; i < sampleWeights.Length; i++)
        {
            sampleWeights[i] /= totalWeights;
        }

        // Tell the effect about our new filter settings.
        weightsParameter.SetValue(sampleWeights);
        offsetsParameter.SetValue(sampleOffsets);
    }

    float ComputeGaussian(float n)
    {
        // BlurAmount acts as the Gaussian's spread; larger values flatten the weights into a wider
        // blur.
        float theta = bloomSettings.BlurAmount;

        return (float)((1.0 / Math.Sqrt(2 * Math.PI * theta)) * Math.Exp(-(n * n) / (2 * theta * theta)));
    }

    /// <summary>
    /// Must be called when the screen is torn down so the size-change event drops its reference to
    /// this manager and the render targets are released.
    /// </summary>
    internal void Deinitialize()
    {
        screen.ParentGame.OnScreenSizeChanged -= OnScreenSizeChanged;
        if (isInitialised)
            DisposeRenderTargets();
    }
}
}
