using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using DorteRio;

/// <summary>
/// Opens a window and draws one batch a frame: a plain sprite (scaled, turning, tinted), a
/// distorted sprite with four corner colours, and a quad from four placed corners.
/// </summary>
public class ExampleGame : Game {
    GraphicsDeviceManager graphics;
    SpriteBatchDistort batch;
    Texture2D checker;

    public ExampleGame() {
        graphics = new GraphicsDeviceManager(this) { PreferredBackBufferWidth = 800, PreferredBackBufferHeight = 400 };
        Content.RootDirectory = "Content";
    }

    protected override void LoadContent() {
        batch = new SpriteBatchDistort(Content, GraphicsDevice, true, "SpriteEffect");
        // Placeholder art: a 2x2 checker.
        checker = new Texture2D(GraphicsDevice, 2, 2);
        checker.SetData(new[] { Color.White, Color.Orange, Color.Orange, Color.White });
    }

    protected override void Draw(GameTime gameTime) {
        GraphicsDevice.Clear(Color.CornflowerBlue);
        float turn = (float) gameTime.TotalGameTime.TotalSeconds;
        batch.Begin(checker, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, Matrix.Identity);
        batch.Draw(new Rectangle(0, 0, 2, 2), new Vector2(60, 120), new Vector2(1, 1), new Vector2(80, 80), turn, Color.LightGreen);
        batch.Draw(null, new Vector2(300, 90), null, new Vector2(60, 60), 0f, 1, 0, 0, 0, 1, 1, 0, 0, Color.Red, Color.Yellow, Color.Lime, Color.Cyan);
        batch.DrawTransformedVertices(null, new Vector2(580, 100), new Vector2(0, 30), new Vector2(170, 0), new Vector2(140, 200), new Vector2(20, 160), Color.White);
        batch.End();
        base.Draw(gameTime);
    }

    static void Main() {
        using var game = new ExampleGame();
        game.Run();
    }
}
