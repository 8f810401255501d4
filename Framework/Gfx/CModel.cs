// The scene-graph state here is real (positions, rotations, parenting, mesh lookup). The drawing is a
// stand-in: a model's meshes are drawn with their loaded BasicEffect; shaders only keep their
// parameters (no .fx is compiled), and mesh batches draw nothing.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Framework.Gfx
{
    /// <summary>A scene-graph node: position and rotation (yaw, pitch, roll) relative to its parent.</summary>
    public class CNode
    {
        protected TVector3 mPosition;
        protected TAngle3 mRotation;
        protected CNode mParent;

        public void SetPosition(TVector3 pos) { mPosition = pos; }
        public void SetPosition(float x, float y, float z) { mPosition = new TVector3(x, y, z); }
        public TVector3 GetPosition() { return mPosition; }
        public void IncPosition(float x, float y, float z) { mPosition += new TVector3(x, y, z); }
        public void SetRotation(TAngle3 rot) { mRotation = rot; }
        public TAngle3 GetRotation() { return mRotation; }
        public void IncRotation(TAngle3 rot)
        {
            mRotation = new TAngle3(mRotation.mYaw + rot.mYaw, mRotation.mPitch + rot.mPitch, mRotation.mRoll + rot.mRoll);
        }

        /// <summary>Local transform followed by the parents' transforms.</summary>
        public Matrix GetWorldMatrix()
        {
            Matrix m = Matrix.CreateFromYawPitchRoll(mRotation.mYaw.mRadians, mRotation.mPitch.mRadians, mRotation.mRoll.mRadians)
                * Matrix.CreateTranslation(mPosition.ToXnaVector3());
            return mParent == null ? m : m * mParent.GetWorldMatrix();
        }
    }

    /// <summary>A model placed in a scene; wraps an XNA Model, one CMesh per ModelMesh.</summary>
    public class CModel : CNode
    {
        private Model mModel;
        private List<CMesh> mMeshes = new List<CMesh>();
        private int mIterator;

        public CModel(Model model)
        {
            mModel = model;
            foreach (ModelMesh mesh in model.Meshes) {
                mMeshes.Add(new CMesh(this, mesh, mesh.MeshParts.Count));
            }
        }

        public CMesh GetFirstMesh() { mIterator = 0; return GetNextMesh(); }
        public CMesh GetNextMesh() { return mIterator < mMeshes.Count ? mMeshes[mIterator++] : null; }

        /// <summary>The mesh of that name, or null.</summary>
        public CMesh GetMesh(string name)
        {
            foreach (CMesh m in mMeshes) {
                if (m.GetName() == name) {
                    return m;
                }
            }
            return null;
        }

        internal void Draw(CCamera camera)
        {
            Matrix[] bones = new Matrix[mModel.Bones.Count];
            mModel.CopyAbsoluteBoneTransformsTo(bones);
            Matrix world = GetWorldMatrix();
            foreach (CMesh m in mMeshes) {
                m.Draw(camera, bones, world);
            }
        }
    }

    /// <summary>A sub-mesh; its position and rotation are local to the model. One shader per material.</summary>
    public class CMesh : CNode
    {
        private ModelMesh mMesh;
        private CShader[] mShaders;
        private float mMaxDistance;
        private bool mHasMainColor;
        private TColor mMainColor;

        public CMesh(CNode parent, ModelMesh mesh, int shaderCount)
        {
            mParent = parent;
            mMesh = mesh;
            mShaders = new CShader[shaderCount];
            for (int i = 0; i < shaderCount; i++) {
                mShaders[i] = new CShader(null, null, mesh != null && mesh.MeshParts[i].Effect is BasicEffect be && be.Alpha < 1);
            }
        }

        public string GetName() { return mMesh == null ? null : mMesh.Name; }

        /// <summary>Gives every material the effect (technique null = its default); the parameters start empty.</summary>
        public void SetShader(string effect, string technique)
        {
            for (int i = 0; i < mShaders.Length; i++) {
                mShaders[i] = new CShader(effect, technique, mShaders[i].HasTransparency());
            }
        }
        public int GetShaderCount() { return mShaders.Length; }
        public CShader GetShader(int index) { return mShaders[index]; }
        public void ReplaceMainColor(TColor color) { mMainColor = color; mHasMainColor = true; }
        /// <summary>Beyond this distance from the camera the mesh is not drawn (0 = always drawn).</summary>
        public void SetMaxDistance(float distance) { mMaxDistance = distance; }

        internal void Draw(CCamera camera, Matrix[] bones, Matrix modelWorld)
        {
            Matrix local = Matrix.CreateFromYawPitchRoll(mRotation.mYaw.mRadians, mRotation.mPitch.mRadians, mRotation.mRoll.mRadians)
                * Matrix.CreateTranslation(mPosition.ToXnaVector3());
            Matrix world = local * bones[mMesh.ParentBone.Index] * modelWorld;
            if (mMaxDistance > 0 && Vector3.Distance(world.Translation, camera.GetPosition().ToXnaVector3()) > mMaxDistance) {
                return;
            }
            List<Vector3> colors = new List<Vector3>();
            foreach (Effect e in mMesh.Effects) {
                if (e is BasicEffect be) {
                    colors.Add(be.DiffuseColor);
                    if (mHasMainColor) {
                        be.DiffuseColor = new Vector3(mMainColor.mR, mMainColor.mG, mMainColor.mB);
                    }
                }
                if (e is IEffectMatrices em) {
                    em.World = world;
                    em.View = camera.GetViewMatrix();
                    em.Projection = camera.GetProjectionMatrix();
                }
            }
            mMesh.Draw();
            // The effects are shared by every instance of the model: restore the material colour.
            int i = 0;
            foreach (Effect e in mMesh.Effects) {
                if (e is BasicEffect be) {
                    be.DiffuseColor = colors[i++];
                }
            }
        }
    }

    /// <summary>A batch of copies of one model (walls, columns, signs, trees). Stand-in: keeps its data, draws nothing.</summary>
    public class CEditMesh : CMesh
    {
        private string mModelName;
        private CArray<TVector3> mPositions;
        private CArray<TAngle3> mRotations;
        private CArray<float> mScales;
        private bool mShadowCaster;
        private CTerrain mTerrain;
        private float mShadowOffset;
        private int mRenderOrder;

        public CEditMesh(string model, CArray<TVector3> pos, CArray<TAngle3> rot, CArray<float> scales, bool shadowCaster, CTerrain terrain, float shadowOffset)
            : base(null, null, 1)
        {
            mModelName = model;
            mPositions = pos;
            mRotations = rot;
            mScales = scales;
            mShadowCaster = shadowCaster;
            mTerrain = terrain;
            mShadowOffset = shadowOffset;
        }

        public void SetRenderOrder(int order) { mRenderOrder = order; }
    }

    /// <summary>One material's effect, technique and parameters. Stand-in: the parameters are kept, not applied.</summary>
    public class CShader
    {
        private string mEffect, mTechnique;
        private bool mTransparent, mAlphaTest, mAlphaBlend, mDepthWrite = true, mStencil, mFogEnabled;
        private TColor mAmbient, mFogColor;
        private TVector3[] mLightDir = new TVector3[3];
        private TColor[] mLightColor = new TColor[3];
        private float mFogDistance, mShininess, mSpecularPower, mReflectivity, mBloomIntensity;
        private string[] mDiffuseTextures = new string[4];
        private string mEnvironmentMap;

        public CShader(string effect, string technique, bool transparent)
        {
            mEffect = effect;
            mTechnique = technique;
            mTransparent = transparent;
        }

        public bool HasTransparency() { return mTransparent; }
        public void EnableAlphaTest(bool on) { mAlphaTest = on; }
        public void EnableAlphaBlend(bool on) { mAlphaBlend = on; }
        public void EnableDepthWrite(bool on) { mDepthWrite = on; }
        public void EnableStencil(bool on) { mStencil = on; }
        public void SetAmbientColor(TColor c) { mAmbient = c; }
        /// <summary>Directional light 0..2; dir points toward the light.</summary>
        public void SetLight(int index, TVector3 dir, TColor c) { mLightDir[index] = dir; mLightColor[index] = c; }
        public void SetFogColor(TColor c) { mFogColor = c; }
        public void SetFogEnabled(bool on) { mFogEnabled = on; }
        public void SetFogDistance(float d) { mFogDistance = d; }
        public void SetDiffuseTexture(int slot, string texture) { mDiffuseTextures[slot] = texture; }
        public void SetEnvironmentMap(string cubeTexture) { mEnvironmentMap = cubeTexture; }
        public void SetShininess(float v) { mShininess = v; }
        public void SetSpecularPower(float v) { mSpecularPower = v; }
        public void SetReflectivity(float v) { mReflectivity = v; }
        public void SetBloomIntensity(float v) { mBloomIntensity = v; }
    }
}
