/*
 * Renders a 3D model that the keyboard rotates, then draws a translucent 2D texture over it.
 * Update changes two rotation angles. Draw turns them into a world matrix, builds view and
 * projection matrices, and passes all three to DrawModel before drawing the overlay with a
 * SpriteBatch. The nested SaveStateMode struct records the device's blend, depth, rasterizer and
 * first sampler states before the overlay, and Restore writes them back once the batch ends.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace XNA4SaveStateMode
{
    public class Game1 : Microsoft.Xna.Framework.Game
    {
        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;
        
        Model myModel;

        Texture2D myTexture;
        
        /// <summary>
        /// Angles in radians, changed by Update and read each frame by Draw's world matrix.
        /// </summary>
        float rotationX = 0;
        float rotationY = 0;
        
        public Game1()
        {
            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
        }
 
        protected override void Initialize()
        {
            base.Initialize();
        }
       
        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);

            myModel = Content.Load<Model>("Ship");

            myTexture = Content.Load<Texture2D>("crate");
        }

        protected override void UnloadContent()
        {
        }

        protected override void Update(GameTime gameTime)
        {

            // Allows the game to exit
            if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed)
                this.Exit();
            // The else-if chain lets only one key act per frame, in this order, so holding Up and
            // Left turns only about X. Each frame moves an angle by 0.025 radians.
            if (Keyboard.GetState().IsKeyDown(Keys.Escape))
                this.Exit();
            else if (Keyboard.GetState().IsKeyDown(Keys.Up))
                rotationX -= 0.025f;
            else if (Keyboard.GetState().IsKeyDown(Keys.Down))
                rotationX += 0.025f;
            else if (Keyboard.GetState().IsKeyDown(Keys.Left))
                rotationY -= 0.025f;
            else if (Keyboard.GetState().IsKeyDown(Keys.Right))
                rotationY += 0.025f;
            
            base.Update(gameTime);
        }
        
        private void DrawModel(Matrix world, Matrix view, Matrix projection, Model m)
        {
            Matrix[] bones = new Matrix[m.Bones.Count];
            // Absolute transforms fold each bone's parents into it, so a mesh on a child bone
            // lands in its place within the model.
            m.CopyAbsoluteBoneTransformsTo(bones);
            foreach (ModelMesh mesh in m.Meshes)
            {
                // The loop casts each of the mesh's effects to BasicEffect.
                foreach (BasicEffect be in mesh.Effects)
                {
                    be.EnableDefaultLighting();
                    be.PreferPerPixelLighting = true;
                    // XNA multiplies row vectors left to right, so the bone transform is applied
                    // first and the world rotation second.
                    be.World = bones[mesh.ParentBone.Index] * world;
                    be.Projection = projection;
                    be.View = view;
                }
                mesh.Draw();
            }
        }
        
        /// <summary>
        /// Construct it before changing device states and call Restore afterwards. Only sampler
        /// slot 0 is captured.
        /// </summary>
        struct SaveStateMode
        {
            BlendState m_BlendState;
            DepthStencilState m_DepthState;
            RasterizerState m_RasterState;
            SamplerState m_SamplerState;
            GraphicsDevice m_Device;

            public SaveStateMode(GraphicsDevice device)
            {
                m_Device = device;
                m_BlendState = m_Device.BlendState;
                m_DepthState = m_Device.DepthStencilState;
                m_RasterState = m_Device.RasterizerState;
                m_SamplerState = m_Device.SamplerStates[0];
            }

            public void Restore()
            {
                m_Device.BlendState = m_BlendState;
                m_Device.DepthStencilState = m_DepthState;
                m_Device.RasterizerState = m_RasterState;
                m_Device.SamplerStates[0] = m_SamplerState;
            }
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.CornflowerBlue);
            
            Matrix worldMatrix = Matrix.CreateRotationX(rotationX) * Matrix.CreateRotationY(rotationY);
            // The camera sits 700 units up and 1800 back along negative Z, aiming at the origin.
            Matrix viewMatrix = Matrix.CreateLookAt(new Vector3(0, 700, -1800), Vector3.Zero, Vector3.Up);
            // Geometry nearer than 1 or farther than 10000 units is clipped.
            Matrix projectionMatrix = Matrix.CreatePerspectiveFieldOfView(
                MathHelper.ToRadians(45.0f), GraphicsDevice.Viewport.AspectRatio, 1.0f, 10000.0f);

            DrawModel(worldMatrix, viewMatrix, projectionMatrix, myModel);
            // Draw overlay texture


            SaveStateMode sm = new SaveStateMode(GraphicsDevice);
            
            // With depth testing off, the overlay covers the model wherever it falls.
            GraphicsDevice.DepthStencilState = DepthStencilState.None;
            GraphicsDevice.BlendState = BlendState.AlphaBlend;
 
            // Deferred mode queues sprites until End, which draws them in order.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
            // Translucent color
            Color c = Color.White;
            // Alpha 70 of 255, about 27%, lets the model show through; AlphaBlend is premultiplied, so
            // the color is scaled with it.
            c *= 70 / 255f;
            // Anchored at the top-left corner at twice the texture's size. A 128x128 texture
            // covers 256x256 pixels.
            spriteBatch.Draw(myTexture,
                new Rectangle(0, 0, myTexture.Width * 2, myTexture.Height * 2), c);
            spriteBatch.End();

            // Puts back the states recorded before the overlay, so the model starts from them
            // again next frame.
            sm.Restore();

            base.Draw(gameTime);
        }
    }
}
