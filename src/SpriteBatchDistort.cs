using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace DorteRio {
    /// <summary>
    /// Batches quads of four corners each into one buffer and draws them in a single indexed call
    /// on End, or sooner when the buffer fills. Corners go in the order top-left, top-right,
    /// bottom-right, bottom-left.
    /// </summary>
    public class SpriteBatchDistort {
        public Vector3 default_cam = new Vector3(400,300,-720);
        public Effect Shader = null;
        public Effect fx = null;
        public Texture2D tex = null;
        private const float default_depth = 1f;

        /// Graphics Devices
        private GraphicsDevice device;

        /// batch control
        private bool beginCalled;

        /// default vertex coordinates
        private float x1;
        private float y1;
        private float x2;
        private float y2;
        private float x3;
        private float y3;
        private float x4;
        private float y4;
        private float z = default_depth;

        /// default texture coordinates
        private float u1;
        private float v1;
        private float u2;
        private float v2;

        /// global vertex tracking array
        private VertexPositionColorTexture[] vertices;

        /// vertex declarations and buffers
        private VertexDeclaration vertexDeclaration;
        private short[] indices;
        private VertexBuffer vertexBuffer;
        private IndexBuffer indexBuffer;

        /// matrix transformations for projection
        private Matrix wrld;
        private Matrix view;
        private Matrix proj;
        private Matrix WorldViewProj, ViewProj;

        /// vertex tracking
        private int vertex_count;

        /// temp rect for draw calculations
        private Rectangle tempRect = new Rectangle(0,0,0,0);

        public Vector2 origin_default;

        /// <summary>
        /// Builds the perspective camera first. Passing CameraFor2D then replaces it with the
        /// orthographic one. EffectFile must name an effect that has a "MatrixTransform" parameter,
        /// because End sets that parameter by name.
        /// </summary>
        public SpriteBatchDistort(ContentManager content, GraphicsDevice graphics, bool CameraFor2D, string EffectFile, float camera_depth = -720f) {
            /// default 3D camera
            default_cam = new Vector3(graphics.Viewport.Width / 2f, graphics.Viewport.Height / 2f, camera_depth);
            /// the shader to use
            Shader = content.Load<Effect>(EffectFile);
            /// graphics
            device = graphics;
            /// Default begin flag
            beginCalled = false;
            /// allocate array for vertices
            vertices = new VertexPositionColorTexture[8192];
            /// assign VertDecl to reference the globally defined VertexPositionColorTexture
            vertexDeclaration = VertexPositionColorTexture.VertexDeclaration;
            /// allocate array for indices
            indices = new short[ 8192 / 4 * 6];

            // Each pass fills two quads (8 vertices, 12 indices), so 8192 vertices use exactly
            // 8192 / 4 * 6 = 12288 indices. Every quad becomes the triangles 0,1,2 and 2,3,0 of
            // its own four corners.
            int arrayIndex = 0;
            for(int vertoffset = 0; vertoffset < 8192; vertoffset += 8) {
                indices[arrayIndex++] = (short)(vertoffset + 0);
                indices[arrayIndex++] = (short)(vertoffset + 1);
                indices[arrayIndex++] = (short)(vertoffset + 2);
                indices[arrayIndex++] = (short)(vertoffset + 2);
                indices[arrayIndex++] = (short)(vertoffset + 3);
                indices[arrayIndex++] = (short)(vertoffset + 0);

                indices[arrayIndex++] = (short) (vertoffset + 4);
                indices[arrayIndex++] = (short) (vertoffset + 5);
                indices[arrayIndex++] = (short) (vertoffset + 6);
                indices[arrayIndex++] = (short) (vertoffset + 6);
                indices[arrayIndex++] = (short) (vertoffset + 7);
                indices[arrayIndex++] = (short) (vertoffset + 4);
            }

            /// allocate space for vertex buffer
            vertexBuffer = new DynamicVertexBuffer(graphics, typeof(VertexPositionColorTexture), 8192, BufferUsage.WriteOnly);

            /// allocate space for index buffer
            indexBuffer = new IndexBuffer(graphics, typeof(short), 8192 / 4 * 6, BufferUsage.WriteOnly);
            /// set indices
            indexBuffer.SetData(indices);

            /// create 3d projection
            view = Matrix.CreateLookAt(default_cam, new Vector3(default_cam.X, default_cam.Y, 0), Vector3.Down);
            // The camera looks along +Z with Down as the up vector, so screen Y grows downward as
            // it does in 2D. The z = 0 plane is centred on the viewport at the camera's X and Y.
            proj = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, graphics.Viewport.AspectRatio, 0.1f, 2000f);

            /// other matrices
            wrld = Matrix.Identity;
            // The world is identity here, so WorldViewProj starts equal to ViewProj.
            this.WorldViewProj = ViewProj = view * proj;

            /// default texture origin
            origin_default = new Vector2(.5f, .5f);

            // The 2D camera is applied last so that it replaces the perspective view and
            // projection built above.
            if(CameraFor2D) Use2DCamera();
        }

        /// set current camera orthogonally in place for 2D
        public void Use2DCamera() {
            
            ///use the simple orthographic projection for 2D rendering.
            proj = Matrix.CreateOrthographicOffCenter(0, device.Viewport.Width, device.Viewport.Height, 0, -2000, 2000);
            // Shifts everything by half a pixel left and up before projecting. The projection's
            // top is 0 and its bottom is the viewport height, so Y grows downward.
            Matrix translation = Matrix.CreateTranslation(-0.5f,-0.5f,0);
            proj = translation * proj;
            /// Simple camera for 2D drawing
            view = Matrix.Identity;

            // WorldViewProj is recomputed from wrld whenever a batch is drawn, so only ViewProj
            // matters between camera switches.
            ViewProj = view * proj;
            WorldViewProj = wrld * ViewProj;

        }
        
        /// set 3D view camera
        public void Use3DCamera() {
            view = Matrix.CreateLookAt(default_cam, new Vector3(default_cam.X, default_cam.Y, 0), Vector3.Down);
            proj = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, device.Viewport.AspectRatio, 0.1f, 2000f);

            ViewProj = view * proj;
            // End and EndVerts overwrite WorldViewProj with wrld * ViewProj before drawing, so the
            // value produced here is not what gets drawn.
            WorldViewProj *= ViewProj;
        }

        /// option to set depth on the fly before your draw call
        public void SetDepth(float Depth) {
            // Applies to the next quad only: every Draw resets z to default_depth when it
            // finishes.
            z = Depth;
        }

        /// option to set effect on the fly before your draw call
        public void SetEffect(Effect effect) {
            fx = effect;
        }

        /// option to set texture on the fly before your draw call
        public void SetTexture(Texture2D texture) {
            this.tex = texture;
        }

        /// option to set world on the fly before your draw call
        public void SetWorld(Matrix _world) {
            // Read only when a batch is drawn, so the last world set before End or an automatic
            // flush applies to the whole batch.
            this.wrld = _world;
        }

        /// Draw
        public void Draw(Rectangle sourceRect, Vector2 pos, Vector2 origin, Vector2 _scale, float rot, Color color, SpriteEffects flip = SpriteEffects.None) {
            Draw(sourceRect, pos, origin, _scale, rot, 0, 0, 0, 0, 0, 0, 0, 0, color, color, color, color, flip);
        }

        /// distort is just like xna draw call but you get to adjust the corners
        public void Draw(Rectangle? sourceRect, Vector2 pos, Vector2? origin, Vector2? _scale, float rot, int x1off, int y1off, int x2off, int y2off, int x3off, int y3off, int x4off, int y4off, Color c1, Color c2, Color c3, Color c4, SpriteEffects flip = SpriteEffects.None) {
            // Quads added without Begin are dropped, and this includes every draw after a Begin
            // that aborted on a null texture.
            if(!beginCalled) {
                Console.WriteLine("BEGIN not called before batch Draw. Draw aborted.");
                return;
            }

            Vector2 scale = Vector2.One;
            if(_scale != null) {
                scale = (Vector2) _scale;
            }

            //get origin
            float tmp_origin_x;
            float tmp_origin_y;

            // With scale, the size, the origin and every corner offset are all multiplied. For
            // example, a 32x16 source at scale 2 spans 64x32, and the default origin falls at
            // 32,16.
            if(scale.X != 1 || scale.Y != 1) {
                //get size
                float tmp_w;
                float tmp_h;
                if(sourceRect != null) {// if the user provided the size
                    tmp_w = (sourceRect.Value.Width * scale.X);
                    tmp_h = (sourceRect.Value.Height * scale.Y);
                }else {
                    // Without a source rectangle the whole texture is used, so tex must be set (by
                    // Begin or SetTexture).
                    tmp_w = (tex.Width * scale.X);
                    tmp_h = (tex.Height * scale.Y);
                }

                if(origin != null) {
                    tmp_origin_x = ((Vector2) origin).X * scale.X;
                    tmp_origin_y = ((Vector2) origin).Y * scale.Y;
                }else {
                    // origin_default is a fraction of the size, not pixels. The default .5,.5 puts
                    // the pivot at the centre.
                    tmp_origin_x = tmp_w * origin_default.X;
                    tmp_origin_y = tmp_h * origin_default.Y;
                }

                //set verts
                x1 = pos.X + x1off * scale.X;
                y1 = pos.Y + y1off * scale.Y;
                x2 = pos.X + tmp_w + x2off * scale.X;
                y2 = pos.Y + y2off * scale.Y;
                x3 = pos.X + tmp_w + x3off * scale.X;
                y3 = pos.Y + tmp_h + y3off * scale.Y;
                x4 = pos.X + x4off * scale.X;
                y4 = pos.Y + tmp_h + y4off * scale.Y;


            } else {
                //get size
                float tmp_w;
                float tmp_h;
                if(sourceRect != null) {// if the user provided the size
                    tmp_w = sourceRect.Value.Width;
                    tmp_h = sourceRect.Value.Height;
                }else {
                    tmp_w = tex.Width;
                    tmp_h = tex.Height;
                }

                if(origin != null) {
                    tmp_origin_x = ((Vector2) origin).X;
                    tmp_origin_y = ((Vector2) origin).Y;
                }else {
                    tmp_origin_x = tmp_w * origin_default.X;
                    tmp_origin_y = tmp_h * origin_default.Y;
                }

                //set verts
                x1 = pos.X + x1off;
                y1 = pos.Y + y1off;
                x2 = pos.X + tmp_w + x2off;
                y2 = pos.Y + y2off;
                x3 = pos.X + tmp_w + x3off;
                y3 = pos.Y + tmp_h + y3off;
                x4 = pos.X + x4off;
                y4 = pos.Y + tmp_h + y4off;
            }


            /// rotate
            if(rot != 0.0f) {
                //Get pivot location for rotation
                float pivot_X = pos.X + tmp_origin_x;
                float pivot_Y = pos.Y + tmp_origin_y;
                float _cos = (float) Math.Cos(rot);
                float _sin = (float) Math.Sin(rot);

                //calculate new rotations
                float _dist_x1 = x1 - pivot_X;
                float _dist_y1 = y1 - pivot_Y;
                x1 = pivot_X + (_dist_x1 * _cos) - (_dist_y1 * _sin);
                y1 = pivot_Y + (_dist_x1 * _sin) + (_dist_y1 * _cos);

                float _dist_x2 = x2 - pivot_X;
                float _dist_y2 = y2 - pivot_Y;
                x2 = pivot_X + (_dist_x2 * _cos) - (_dist_y2 * _sin);
                y2 = pivot_Y + (_dist_x2 * _sin) + (_dist_y2 * _cos);

                float _dist_x3 = x3 - pivot_X;
                float _dist_y3 = y3 - pivot_Y;
                x3 = pivot_X + (_dist_x3 * _cos) - (_dist_y3 * _sin);
                y3 = pivot_Y + (_dist_x3 * _sin) + (_dist_y3 * _cos);

                float _dist_x4 = x4 - pivot_X;
                float _dist_y4 = y4 - pivot_Y;
                x4 = pivot_X + (_dist_x4 * _cos) - (_dist_y4 * _sin);
                y4 = pivot_Y + (_dist_x4 * _sin) + (_dist_y4 * _cos);
            }

            /// texture coordinates
            if(sourceRect != null) {// if the user provided the size
                tempRect = (Rectangle) sourceRect;
            }else {// use full texture size and offset
                tempRect.X = 0;
                tempRect.Y = 0;
                tempRect.Width = tex.Width;
                tempRect.Height = tex.Height;
            }
            // Converts the pixel rectangle to 0..1 texture space. For example, X = 16 and Width =
            // 16 on a 64-wide texture gives u1 = .25 and u2 = .5.
            u1 = (float) tempRect.X / (float) tex.Width;
            v1 = (float) tempRect.Y / (float) tex.Height;
            u2 = (float) (tempRect.X + tempRect.Width) / (float) tex.Width;
            v2 = (float) (tempRect.Y + tempRect.Height) / (float) tex.Height;

            /// flip
            if((flip & SpriteEffects.FlipVertically) != 0) {
                float temp = v2;
                v2 = v1;
                v1 = temp;
            }

            if((flip & SpriteEffects.FlipHorizontally) != 0) {
                float temp = u2;
                u2 = u1;
                u1 = temp;
            }

            /// Now add drawing data
            vertices[vertex_count].Position = new Vector3(x1, y1, z);
            vertices[vertex_count].TextureCoordinate = new Vector2(u1, v1);
            vertices[vertex_count].Color = c1;
            vertex_count += 1;

            vertices[vertex_count].Position = new Vector3(x2, y2, z);
            vertices[vertex_count].TextureCoordinate = new Vector2(u2, v1);
            vertices[vertex_count].Color = c2;
            vertex_count += 1;

            vertices[vertex_count].Position = new Vector3(x3, y3, z);
            vertices[vertex_count].TextureCoordinate = new Vector2(u2, v2);
            vertices[vertex_count].Color = c3;
            vertex_count += 1;

            vertices[vertex_count].Position = new Vector3(x4, y4, z);
            vertices[vertex_count].TextureCoordinate = new Vector2(u1, v2);
            vertices[vertex_count].Color = c4;
            vertex_count += 1;

            /// Batches at 8192, but if you do an End();, don't need stencils or any other kind of effect cutting it off
            if(vertex_count + 1 >= 8192) {//beyond will overflow
                // EndVerts clears beginCalled and refuses to run if it is already clear. The flag
                // is therefore set again afterwards, so later draws keep batching without a new
                // Begin.
                EndVerts();
                beginCalled = true;
                vertex_count = 0;
            }

            /// order in trail from last to first
            z = default_depth;
        }

        /// Draw
        public void DrawTransformedVertices(Rectangle? sourceRect, Vector2 scene_origin, Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4, Color c1, SpriteEffects flip = SpriteEffects.None) {
            // Takes four already-placed corners, offset by scene_origin. There is no scale, no
            // rotation and no corner offsets, and one colour is used for all four corners.
            if(!beginCalled) {
                Console.WriteLine("BEGIN not called before Batch Draw. Draw aborted.");
                return;
            }

            p1 = p1 + scene_origin;
            p2 = p2 + scene_origin;
            p3 = p3 + scene_origin;
            p4 = p4 + scene_origin;

            /// texture coordinates
            if(sourceRect != null) {// if the user provided the size
                tempRect = (Rectangle) sourceRect;
            }else {// use full texture size and offset
                tempRect.X = 0;
                tempRect.Y = 0;
                tempRect.Width = tex.Width;
                tempRect.Height = tex.Height;
            }
            u1 = (float) tempRect.X / (float) tex.Width;
            v1 = (float) tempRect.Y / (float) tex.Height;
            u2 = (float) (tempRect.X + tempRect.Width) / (float) tex.Width;
            v2 = (float) (tempRect.Y + tempRect.Height) / (float) tex.Height;

            /// flip
            if((flip & SpriteEffects.FlipVertically) != 0) {
                float temp = v2;
                v2 = v1;
                v1 = temp;
            }

            if((flip & SpriteEffects.FlipHorizontally) != 0) {
                float temp = u2;
                u2 = u1;
                u1 = temp;
            }

            /// Now add drawing data
            vertices[vertex_count].Position = new Vector3(p1, z);
            vertices[vertex_count].TextureCoordinate = new Vector2(u1, v1);
            vertices[vertex_count].Color = c1;
            vertex_count += 1;

            vertices[vertex_count].Position = new Vector3(p2, z);
            vertices[vertex_count].TextureCoordinate = new Vector2(u2, v1);
            vertices[vertex_count].Color = c1;
            vertex_count += 1;

            vertices[vertex_count].Position = new Vector3(p3, z);
            vertices[vertex_count].TextureCoordinate = new Vector2(u2, v2);
            vertices[vertex_count].Color = c1;
            vertex_count += 1;

            vertices[vertex_count].Position = new Vector3(p4, z);
            vertices[vertex_count].TextureCoordinate = new Vector2(u1, v2);
            vertices[vertex_count].Color = c1;
            vertex_count += 1;

            /// Batches at 8192, but if you do an End();, don't need stencils or any other kind of effect cutting it off
            if(vertex_count + 1 >= 8192) {//beyond will overflow
                EndVerts();
                beginCalled = true;
                vertex_count = 0;
            }

            // As in Draw, any depth given by SetDepth lasts for this quad only.
            z = default_depth;
        }
		
		public void Begin(Texture2D texture, BlendState blendState) {
			Begin(texture, blendState, SamplerState.LinearClamp, DepthStencilState.None, Matrix.Identity);
		}

        /// begin
        public void Begin(Texture2D texture, BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, Matrix world) {
            // A null texture leaves the batch unbegun, so the Draw calls that follow are dropped.
            if(texture == null) {
                Console.WriteLine("Batch Begin aborted because texture == null");
                return;
            }

            // A second Begin is ignored and keeps the texture and states from the first one.
            if(beginCalled) {
                Console.WriteLine("Batch Begin already called.");
                return;
            }

            tex = texture;
			wrld = world;
            // Null states fall back to alpha blending, linear clamp sampling and no depth test.
            _blendState = blendState ?? BlendState.AlphaBlend;
            _samplerState = samplerState ?? SamplerState.LinearClamp;
            _depthStencilState = depthStencilState ?? DepthStencilState.None;

            /// reset vertex count
            vertex_count = 0;

            /// start begin flag
            beginCalled = true;
        }

        BlendState _blendState;
        SamplerState _samplerState;
        DepthStencilState _depthStencilState;

        /// end
        public void End() {
            if(!beginCalled) {
                Console.WriteLine("call to END without begin called. Aborting End.");
                return;
            }
            
            /// do draw
            if(vertex_count >= 3) {
				Setup();
                /// two triangles per quad of four vertices
                Int32 prims = vertex_count / 2;

                vertexBuffer.SetData(vertices, 0, vertex_count);
                device.SetVertexBuffer(vertexBuffer);

                WorldViewProj = wrld * ViewProj;

                /// set the shader values and texture for the next draw
                Shader.Parameters["MatrixTransform"].SetValue(WorldViewProj);
                // The shader pass is applied before the optional effect, so anything fx also sets
                // takes precedence.
                Shader.CurrentTechnique.Passes[0].Apply();

                /// draw the effect
                if(fx != null) fx.CurrentTechnique.Passes[0].Apply();

                device.Textures[0] = tex;
                device.DrawUserIndexedPrimitives<VertexPositionColorTexture>(PrimitiveType.TriangleList, vertices, 0, vertex_count, indices, 0, prims);
            }

            beginCalled = false;
        }
        /// End With Given Verteices
        public void EndVerts() {
            if(!beginCalled) {
                Console.WriteLine("call to END without begin called. Aborting End.");
                return;
            }

            // The flag is cleared before the empty check, so an empty flush still ends the batch.
            beginCalled = false;

            /// Only draw if we have atleast 1 tri
            if(vertex_count < 3) return;
			Setup();
            /// two triangles per quad of four vertices
            Int32 prims = vertex_count / 2;

            vertexBuffer.SetData(vertices, 0, vertex_count);
            device.SetVertexBuffer(vertexBuffer);

            WorldViewProj = wrld * ViewProj;

            /// set the shader values and texture for the next draw
            Shader.Parameters["MatrixTransform"].SetValue(WorldViewProj);
            Shader.CurrentTechnique.Passes[0].Apply();

            /// draw the effect
            if(fx != null) fx.CurrentTechnique.Passes[0].Apply();

            device.Textures[0] = tex;
            /// And we did it. One draw call
            device.DrawUserIndexedPrimitives<VertexPositionColorTexture>(PrimitiveType.TriangleList, vertices, 0, vertex_count, indices, 0, prims);
        }
		
		/// <summary>
		/// Device states are pushed at draw time, not at Begin, so they apply to every flush of the
		/// batch.
		/// </summary>
		private void Setup() {
			device.BlendState = _blendState;
            device.DepthStencilState = _depthStencilState;
            device.SamplerStates[0] = _samplerState;
			/// fixes a bug with my current build of monogame
			if(device.RasterizerState.CullMode != CullMode.None) {
                var r = new RasterizerState();
                r.CullMode = CullMode.None;
                device.RasterizerState = r;
			}
		}
    }
}
