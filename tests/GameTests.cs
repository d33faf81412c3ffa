using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace XNA4SaveStateMode.Tests
{
    // Runs the real Game1 under Xvfb; xunit runs a class's tests one at a time, one GL context each.
    public class GameTests
    {
        class SteppedGame : Game1
        {
            public Func<bool> AfterUpdate = () => true; // false ends Run
            public Action AfterDraw = () => { };
            public int Updates;

            protected override void Update(GameTime gameTime)
            {
                base.Update(gameTime);
                if (++Updates > 600 || !AfterUpdate()) // 600: a broken job ends in 10 s, not never
                    Exit();
            }

            protected override void Draw(GameTime gameTime)
            {
                base.Draw(gameTime);
                AfterDraw();
            }

            public float Get(string field) =>
                (float)typeof(Game1).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
        }

        // Keys reach MonoGame as a user's do: SDL keyboard events that its run loop polls.
        [DllImport("libSDL2-2.0.so.0")]
        static extern int SDL_PushEvent(byte[] sdlEvent);

        static void Push(Keys key, bool down)
        {
            var e = new byte[56];
            BitConverter.GetBytes(down ? 0x300 : 0x301).CopyTo(e, 0); // SDL_KEYDOWN or SDL_KEYUP; the keycode at 20
            BitConverter.GetBytes(key switch
            {
                Keys.Right => 0x4000004F, Keys.Left => 0x40000050, Keys.Down => 0x40000051, Keys.Up => 0x40000052, _ => 27
            }).CopyTo(e, 20);
            Assert.Equal(1, SDL_PushEvent(e));
        }

        static readonly List<Game1> Games = new List<Game1>();

        static SteppedGame Run(Action<SteppedGame> setUp)
        {
            // Kept and never disposed: Dispose (or a finalizer) quits SDL, and SDL started again in
            // one process crashes in Mesa.
            var game = new SteppedGame();
            Games.Add(game);
            setUp(game);
            game.Run();
            return game;
        }

        [Fact]
        public void DrawsTheModelOnCornflowerBlue()
        {
            var pixels = new Color[800 * 480];
            Run(g => g.AfterDraw = () => { g.GraphicsDevice.GetBackBufferData(pixels); g.Exit(); });
            Assert.Equal(Color.CornflowerBlue, pixels[479 * 800 + 799]);
            // The overlay is white at 70/255 over the background, and the lit grey model, redder than
            // the blue background, shows through it.
            var overlay = pixels[479 * 800];
            Assert.InRange(overlay.R, 142, 144);
            Assert.InRange(overlay.G, 177, 179);
            Assert.InRange(overlay.B, 241, 243);
            Assert.InRange(pixels[240 * 800 + 400].R, overlay.R + 20, 255);
        }

        [Fact]
        public void RestoresTheStatesSetBeforeTheOverlay()
        {
            object[] after = null;
            Run(g =>
            {
                // States unlike those that SpriteBatch leaves behind.
                g.AfterUpdate = () =>
                {
                    g.GraphicsDevice.BlendState = BlendState.Opaque;
                    g.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
                    g.GraphicsDevice.RasterizerState = RasterizerState.CullNone;
                    g.GraphicsDevice.SamplerStates[0] = SamplerState.PointWrap;
                    return true;
                };
                g.AfterDraw = () =>
                {
                    after = new object[] { g.GraphicsDevice.BlendState, g.GraphicsDevice.DepthStencilState,
                        g.GraphicsDevice.RasterizerState, g.GraphicsDevice.SamplerStates[0] };
                    g.Exit();
                };
            });
            Assert.Equal(new object[] { BlendState.Opaque, DepthStencilState.Default, RasterizerState.CullNone,
                SamplerState.PointWrap }, after);
        }

        [Fact]
        public void ArrowKeysTurnTheModelOneKeyAnUpdate()
        {
            Keys[][] presses = { new[] { Keys.Up }, new[] { Keys.Down }, new[] { Keys.Left }, new[] { Keys.Right },
                new[] { Keys.Up, Keys.Left } };
            var turns = new List<(int, int)>();
            bool pressed = false, released = false;
            float x = 0, y = 0;
            Run(g => g.AfterUpdate = () =>
            {
                var keys = presses[turns.Count];
                if (!pressed)
                {
                    (x, y) = (g.Get("rotationX"), g.Get("rotationY"));
                    Array.ForEach(keys, k => Push(k, true));
                    pressed = true;
                }
                // Once the keys show as held here, Game1's Update has turned with them.
                else if (!released && Array.TrueForAll(keys, Keyboard.GetState().IsKeyDown))
                {
                    Array.ForEach(keys, k => Push(k, false));
                    released = true;
                }
                else if (released && Array.TrueForAll(keys, Keyboard.GetState().IsKeyUp))
                {
                    turns.Add((Math.Sign(g.Get("rotationX") - x), Math.Sign(g.Get("rotationY") - y)));
                    pressed = released = false;
                }
                return turns.Count < presses.Length;
            });
            // Up+Left turns X alone: one key an update, Up first.
            Assert.Equal(new List<(int, int)> { (-1, 0), (1, 0), (0, -1), (0, 1), (-1, 0) }, turns);
        }

        [Fact]
        public void EscapeEndsRun()
        {
            var game = Run(g => g.AfterUpdate = () =>
            {
                if (g.Updates == 1)
                    Push(Keys.Escape, true);
                return true;
            });
            Assert.InRange(game.Updates, 2, 600);
        }
    }
}
