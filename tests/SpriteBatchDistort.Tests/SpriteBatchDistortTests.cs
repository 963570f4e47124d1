/*
 * Tests for SpriteBatchDistort. Each test builds its own Scene, draws through a batch between
 * Begin and End, then reads the render target back with Shot and checks colours at chosen pixels.
 * Scene.Clear binds and clears the target, so it must run before drawing. Shot unbinds the target,
 * so after a Shot the next pass needs Clear again. Some tests also count draw calls through
 * Device.Metrics, and one catches misuse messages written to Console.Out.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using DorteRio;
using Xunit;

// A GL context belongs to the thread that made it: each test makes and uses its own device.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// What a game has: a Game, its GraphicsDeviceManager and ContentManager. Draws go into a render
/// target (with a depth buffer) cleared to gray, whose pixels are read back.
/// </summary>
sealed class Scene : IDisposable {
    public readonly Game Game = new Game();
    public readonly GraphicsDevice Device;
    public readonly Texture2D White;
    readonly RenderTarget2D target;

    public Scene(int width = 64, int height = 64) {
        // The game is never run, so creating the device here is what gives Game.GraphicsDevice a
        // value for the lines below.
        var manager = new GraphicsDeviceManager(Game) { PreferredBackBufferWidth = width, PreferredBackBufferHeight = height };
        ((IGraphicsDeviceManager)manager).CreateDevice();
        // Batch loads "SpriteEffect" through this ContentManager, so the effect is looked up under
        // this root.
        Game.Content.RootDirectory = "Content";
        Device = Game.GraphicsDevice;
        // The Depth24 buffer gives the depth test in SettingsChangeBetweenDraws something to
        // compare against.
        target = new RenderTarget2D(Device, width, height, false, SurfaceFormat.Color, DepthFormat.Depth24);
        // A white texel times the draw colour is exactly that colour, so most tests can assert
        // exact equality.
        White = Texture(1, 1, Color.White);
        // Binding the target here means the first test pass draws into it without calling Clear
        // first.
        Clear();
    }

    /// <summary>
    /// true asks for the 2D camera, which the tests treat as one unit per pixel from the top left;
    /// false asks for the 3D camera.
    /// </summary>
    public SpriteBatchDistort Batch(bool cameraFor2D = true) {
        return new SpriteBatchDistort(Game.Content, Device, cameraFor2D, "SpriteEffect");
    }

    public Texture2D Texture(int width, int height, params Color[] texels) {
        var texture = new Texture2D(Device, width, height);
        texture.SetData(texels);
        return texture;
    }

    public void Clear() {
        Device.SetRenderTarget(target);
        Device.Clear(Color.Gray);
    }

    /// Reads the target back; the function gives the pixel at x, y (origin top left).
    public Func<int, int, Color> Shot() {
        // The target is unbound before GetData so its contents can be read; draws made after this
        // point no longer reach the target.
        Device.SetRenderTarget(null);
        var pixels = new Color[target.Width * target.Height];
        target.GetData(pixels);
        // Pixels are stored row by row, so at(21, 11) on a 64-wide target reads index 11 * 64 + 21
        // = 725. The array is captured by the closure, so later draws don't change this shot.
        return (x, y) => pixels[y * target.Width + x];
    }

    public void Dispose() {
        // Disposing the game is the only cleanup; the textures and the target made on its device
        // are not disposed one by one.
        Game.Dispose();
    }
}

public class SpriteBatchDistortTests {
    /// <summary>
    /// A 1x1 source, so a sprite's scale is its size in pixels: scale 10,10 gives a 10x10 quad.
    /// </summary>
    static readonly Rectangle Texel = new Rectangle(0, 0, 1, 1);

    static void Near(Color expected, Color actual) {
        // A tolerance under 60 per channel allows for corner colours blending across a quad; alpha
        // is not compared.
        Assert.True(Math.Abs(expected.R - actual.R) < 60 && Math.Abs(expected.G - actual.G) < 60 && Math.Abs(expected.B - actual.B) < 60, $"expected about {expected}, got {actual}");
    }

    [Fact]
    public void Create2DCameraMapsPixelsOneToOneFromTopLeft() {
        using var scene = new Scene();
        var batch = scene.Batch();
        batch.Begin(scene.White, BlendState.Opaque);
        batch.Draw(Texel, new Vector2(20, 10), Vector2.Zero, new Vector2(10, 10), 0f, Color.Red);
        batch.End();

        var at = scene.Shot();
        // The quad spans 20..30 x 10..20, so these two pixels lie inside it and the four gray
        // pixels lie just past each edge.
        Assert.Equal(Color.Red, at(21, 11));
        Assert.Equal(Color.Red, at(28, 18));
        Assert.Equal(Color.Gray, at(17, 15));
        Assert.Equal(Color.Gray, at(32, 15));
        Assert.Equal(Color.Gray, at(25, 7));
        Assert.Equal(Color.Gray, at(25, 22));
    }

    [Fact]
    public void Create3DCameraAndSwitchCameras() {
        using var scene = new Scene();
        var batch = scene.Batch(false);
        // 300 units wide at z = 1, 721 from the camera: about a quarter of the 64 pixels each side
        // of the centre in 3D, the whole target in 2D.
        Func<int, int, Color> Draw() {
            scene.Clear();
            batch.Begin(scene.White, BlendState.Opaque);
            batch.Draw(Texel, new Vector2(-118, -118), Vector2.Zero, new Vector2(300, 300), 0f, Color.Red);
            batch.End();
            return scene.Shot();
        }

        var at = Draw();
        Assert.Equal(Color.Red, at(32, 32));
        Assert.Equal(Color.Gray, at(4, 4));
        // The camera switches on the same batch: in 2D the quad spans -118..182 and covers the
        // whole target, so 4,4 turns red, and switching back restores the 3D result.
        batch.Use2DCamera();
        at = Draw();
        Assert.Equal(Color.Red, at(4, 4));
        batch.Use3DCamera();
        at = Draw();
        Assert.Equal(Color.Red, at(32, 32));
        Assert.Equal(Color.Gray, at(4, 4));
    }

    [Fact]
    public void BatchDrawsScaledRotatedTintedSpritesInOneCall() {
        using var scene = new Scene();
        var batch = scene.Batch();
        // DrawCount is read before Begin, so the check below shows that both sprites reached the
        // device in a single draw.
        long draws = scene.Device.Metrics.DrawCount;
        batch.Begin(scene.White, BlendState.Opaque);
        batch.Draw(Texel, new Vector2(4, 4), Vector2.Zero, new Vector2(20, 10), 0f, Color.Red);
        // A quarter turn about the top left corner: 40..60 x 10..20 turns to 30..40 x 10..30.
        batch.Draw(Texel, new Vector2(40, 10), Vector2.Zero, new Vector2(20, 10), MathHelper.PiOver2, Color.Blue);
        batch.End();

        Assert.Equal(draws + 1, scene.Device.Metrics.DrawCount);
        var at = scene.Shot();
        Assert.Equal(Color.Red, at(21, 11));
        // The red quad spans 4..24 x 4..14, so 21,17 is below it. At 50,15 the blue quad would
        // have been without the turn.
        Assert.Equal(Color.Gray, at(21, 17));
        Assert.Equal(Color.Blue, at(35, 27));
        Assert.Equal(Color.Gray, at(50, 15));
    }

    [Fact]
    public void SourceRectangleAndFlipsPickTheTexels() {
        using var scene = new Scene();
        var batch = scene.Batch();
        // Texels are row by row: red top left, blue top right, lime bottom left, yellow bottom
        // right.
        var quadrants = scene.Texture(2, 2, Color.Red, Color.Blue, Color.Lime, Color.Yellow);
        var flips = new[] { SpriteEffects.None, SpriteEffects.FlipHorizontally, SpriteEffects.FlipVertically, SpriteEffects.FlipHorizontally | SpriteEffects.FlipVertically };
        var topLeft = new[] { Color.Red, Color.Blue, Color.Lime, Color.Yellow };
        batch.Begin(quadrants, BlendState.Opaque, SamplerState.PointClamp, DepthStencilState.None, Matrix.Identity);
        for(int i = 0; i < 4; i++) {
            // Both calls make a 12x12 quad of the same four texels, 6 pixels each: Draw through
            // scale 6, DrawTransformedVertices through corners given relative to 16i,16.
            batch.Draw(new Rectangle(0, 0, 2, 2), new Vector2(16 * i, 0), Vector2.Zero, new Vector2(6, 6), 0f, Color.White, flips[i]);
            batch.DrawTransformedVertices(null, new Vector2(16 * i, 16), Vector2.Zero, new Vector2(12, 0), new Vector2(12, 12), new Vector2(0, 12), Color.White, flips[i]);
        }
        batch.Draw(new Rectangle(1, 0, 1, 1), new Vector2(0, 32), Vector2.Zero, new Vector2(12, 12), 0f, Color.White);
        batch.End();

        var at = scene.Shot();
        for(int i = 0; i < 4; i++) {
            // 3,3 within each quad samples its top left texel; a horizontal flip brings blue
            // there, a vertical flip lime, and both together yellow.
            Assert.Equal(topLeft[i], at(16 * i + 3, 3));
            Assert.Equal(topLeft[i], at(16 * i + 3, 19));
        }
        Assert.Equal(Color.Yellow, at(9, 9));
        // The source 1,0,1,1 holds only the blue texel, so the whole 12x12 quad at 0,32 is blue.
        Assert.Equal(Color.Blue, at(2, 38));
    }

    [Fact]
    public void RotationTurnsAboutTheOriginScaledWithTheSprite() {
        using var scene = new Scene();
        var batch = scene.Batch();
        batch.Begin(scene.White, BlendState.Opaque);
        // Origin 1,0 of a texel at scale 20,10 is the top right corner, 50,10: 30..50 x 10..20
        // turns to 40..50 x -10..10.
        batch.Draw(Texel, new Vector2(30, 10), new Vector2(1, 0), new Vector2(20, 10), MathHelper.PiOver2, Color.Red);
        batch.End();
        var at = scene.Shot();
        Assert.Equal(Color.Red, at(45, 5));
        Assert.Equal(Color.Gray, at(35, 15));

        // Whole texture, no scale, default origin (its centre, 20,35): 10..30 x 30..40 turns to
        // 15..25 x 25..45.
        scene.Clear();
        batch.Begin(scene.Texture(20, 10, Enumerable.Repeat(Color.White, 200).ToArray()), BlendState.Opaque);
        // With all eight corner offsets zero, the distorted overload draws a plain quad, and four
        // equal colours make it evenly blue.
        batch.Draw(null, new Vector2(10, 30), null, null, MathHelper.PiOver2, 0, 0, 0, 0, 0, 0, 0, 0, Color.Blue, Color.Blue, Color.Blue, Color.Blue);
        batch.End();
        at = scene.Shot();
        // 20,27 lies inside the turned 15..25 x 25..45. 12,35 was inside the unturned quad but is
        // outside once it turns.
        Assert.Equal(Color.Blue, at(20, 27));
        Assert.Equal(Color.Gray, at(12, 35));
    }

    [Fact]
    public void DistortedDrawMovesEachCornerByItsScaledOffsetWithItsOwnColour() {
        using var scene = new Scene();
        var batch = scene.Batch();
        batch.Begin(scene.White, BlendState.Opaque);
        // A texel at scale 10 spans 10..20; the offsets, scaled, move its corners out to 10..30.
        batch.Draw(Texel, new Vector2(10, 10), null, new Vector2(10, 10), 0f, 0, 0, 1, 0, 1, 1, 0, 1, Color.Red, Color.Lime, Color.Blue, Color.White);
        batch.End();

        var at = scene.Shot();
        Near(Color.Red, at(11, 12));
        Near(Color.Lime, at(28, 11));
        Near(Color.Blue, at(28, 28));
        Near(Color.White, at(11, 28));
        // 33 is past the right edge at 30.
        Assert.Equal(Color.Gray, at(33, 20));
    }

    [Fact]
    public void DrawTransformedVerticesShiftsTheCornersByTheSceneOrigin() {
        using var scene = new Scene();
        var batch = scene.Batch();
        batch.Begin(scene.White, BlendState.Opaque);
        // The corners are relative to 20,20, so the quad covers 20..50 x 20..50.
        batch.DrawTransformedVertices(Texel, new Vector2(20, 20), Vector2.Zero, new Vector2(30, 0), new Vector2(30, 30), new Vector2(0, 30), Color.Red);
        batch.End();

        var at = scene.Shot();
        Assert.Equal(Color.Red, at(22, 22));
        Assert.Equal(Color.Red, at(47, 47));
        Assert.Equal(Color.Gray, at(10, 10));
        Assert.Equal(Color.Gray, at(55, 55));
    }

    [Fact]
    public void SettingsChangeBetweenDraws() {
        using var scene = new Scene();
        var batch = scene.Batch();

        // SetTexture replaces Begin's texture; the world set last before End moves the batch.
        batch.Begin(scene.White, BlendState.Opaque);
        batch.SetTexture(scene.Texture(1, 1, Color.Blue));
        batch.Draw(Texel, Vector2.Zero, Vector2.Zero, new Vector2(10, 10), 0f, Color.White);
        batch.SetWorld(Matrix.CreateTranslation(20, 20, 0));
        batch.End();
        var at = scene.Shot();
        // A translation of 20,20 moves the 0..10 quad to 20..30, so 25,25 is blue and 5,5 is gray.
        // The white tint leaves the texture's colour unchanged.
        Assert.Equal(Color.Blue, at(25, 25));
        Assert.Equal(Color.Gray, at(5, 5));

        // SetDepth brings the next quad nearer, so the quad drawn over it at the default depth
        // fails the depth test.
        scene.Clear();
        // The depth test runs only with DepthStencilState.Default; the earlier Begin calls left it
        // unset.
        batch.Begin(scene.White, BlendState.Opaque, SamplerState.PointClamp, DepthStencilState.Default, Matrix.Identity);
        batch.SetDepth(100);
        batch.Draw(Texel, Vector2.Zero, Vector2.Zero, new Vector2(10, 10), 0f, Color.Red);
        // The lime quad covers the same pixels as the red one, so only the depth test keeps red on
        // top.
        batch.Draw(Texel, Vector2.Zero, Vector2.Zero, new Vector2(10, 10), 0f, Color.Lime);
        batch.End();
        Assert.Equal(Color.Red, scene.Shot()(5, 5));

        // The effect is applied after the shader, so its own colour is what shows.
        scene.Clear();
        // An orthographic projection of 0..64 with top and bottom swapped matches effect units to
        // pixels from the top left, so the 0..10 quad still covers 5,5.
        var effect = new BasicEffect(scene.Device) { DiffuseColor = Color.Lime.ToVector3(), Projection = Matrix.CreateOrthographicOffCenter(0, 64, 64, 0, -10, 10) };
        batch.SetEffect(effect);
        batch.Begin(scene.White, BlendState.Opaque);
        batch.Draw(Texel, Vector2.Zero, Vector2.Zero, new Vector2(10, 10), 0f, Color.Red);
        batch.End();
        Assert.Equal(Color.Lime, scene.Shot()(5, 5));
    }

    [Fact]
    public void BigBatchFlushesItselfAndDrawsEveryQuad() {
        // 70 columns and 60 rows of 4-pixel cells fill 280 x 240 exactly and hold all 4,200 quads.
        using var scene = new Scene(280, 240);
        var batch = scene.Batch();
        // Two frames, as a game draws them: from the second on, the device's texture slot holds
        // what the last frame left there.
        for(int frame = 0; frame < 2; frame++) {
            scene.Clear();
            long draws = scene.Device.Metrics.DrawCount;
            batch.Begin(scene.White, BlendState.Opaque);
            // 4,200 quads: Draw fills the first buffer of 2,048, DrawTransformedVertices the second.
            for(int i = 0; i < 4200; i++) {
                // Cells run row by row: i = 71 gives 4,4.
                var cell = new Vector2(i % 70 * 4, i / 70 * 4);
                if(i < 2048) batch.Draw(Texel, cell, Vector2.Zero, new Vector2(4, 4), 0f, Color.Lime);
                else batch.DrawTransformedVertices(Texel, cell, Vector2.Zero, new Vector2(4, 0), new Vector2(4, 4), new Vector2(0, 4), Color.Lime);
            }
            batch.End();

            // 2,048 + 2,048 + 104 quads make three draws: one as each buffer fills and one from
            // End for the rest.
            Assert.Equal(draws + 3, scene.Device.Metrics.DrawCount);
            var at = scene.Shot();
            // Each check reads the centre of a cell, 2 pixels into it.
            for(int i = 0; i < 4200; i++) Assert.Equal(Color.Lime, at(i % 70 * 4 + 2, i / 70 * 4 + 2));
        }
    }

    [Fact]
    public void MisuseIsRefusedWithItsMessage() {
        using var scene = new Scene();
        var batch = scene.Batch();
        var log = new StringWriter();
        var stdout = Console.Out;
        // Misuse is reported as text on Console.Out rather than thrown, so the output is captured;
        // the finally block restores the console even if a check fails.
        Console.SetOut(log);
        Func<int, int, Color> afterEnd;
        try {
            batch.Draw(Texel, Vector2.Zero, Vector2.Zero, new Vector2(10, 10), 0f, Color.Red);
            batch.DrawTransformedVertices(Texel, Vector2.Zero, Vector2.Zero, new Vector2(10, 0), new Vector2(10, 10), new Vector2(0, 10), Color.Red);
            // The null texture is refused and the batch is left unbegun, so the next Draw is
            // refused as well.
            batch.Begin(null, BlendState.Opaque);
            batch.Draw(Texel, Vector2.Zero, Vector2.Zero, new Vector2(10, 10), 0f, Color.Red);
            batch.Begin(scene.Texture(1, 1, Color.Red), BlendState.Opaque);
            // This second Begin is refused, so the red texture and Opaque blend stay in use. The
            // exact red at 25,25 shows that neither the blue texture nor Additive blending was
            // applied.
            batch.Begin(scene.Texture(1, 1, Color.Blue), BlendState.Additive);
            batch.Draw(Texel, new Vector2(20, 20), Vector2.Zero, new Vector2(10, 10), 0f, Color.White);
            batch.End();
            var at = scene.Shot();
            // 5,5 stays gray because none of the refused draws at 0,0 reached the target.
            Assert.Equal(Color.Gray, at(5, 5));
            Assert.Equal(Color.Red, at(25, 25));

            // The quads of the ended batch are still held; End without Begin must not draw them.
            scene.Clear();
            batch.End();
            afterEnd = scene.Shot();
        } finally {
            Console.SetOut(stdout);
        }

        Assert.Equal(Color.Gray, afterEnd(25, 25));
        // Lines are compared in call order; empty entries are removed, and the differing
        // capitalisation of the first two messages is part of the expected text.
        Assert.Equal(new[] {
            "BEGIN not called before batch Draw. Draw aborted.",
            "BEGIN not called before Batch Draw. Draw aborted.",
            "Batch Begin aborted because texture == null",
            "BEGIN not called before batch Draw. Draw aborted.",
            "Batch Begin already called.",
            "call to END without begin called. Aborting End.",
        }, log.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }
}
