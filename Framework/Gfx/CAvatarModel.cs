// Stand-in for the XNA avatar renderer: keeps the avatar's description, placement, parent, lights and
// animation state, and draws nothing.
using Microsoft.Xna.Framework.GamerServices;

namespace Framework.Gfx
{
    /// <summary>An avatar in a scene; after Attach its position and rotation are local to the parent.</summary>
    public class CAvatarModel : CNode
    {
        private AvatarDescription mDescription;
        private CNode mRoot;
        private TColor mAmbient, mLightColor;
        private TVector3 mLightDir;
        private string mCustomAnimation;
        private AvatarAnimationPreset mPreset;
        private TTime mAnimationTime, mCacheStart, mCacheEnd, mCacheStep;

        public CAvatarModel(AvatarDescription description, CNode root)
        {
            mDescription = description;
            mRoot = root;
            mParent = root;
        }

        public void SetAmbientColor(TColor c) { mAmbient = c; }
        /// <summary>One light; dir is the direction the light travels.</summary>
        public void SetLight(TVector3 dir, TColor c) { mLightDir = dir; mLightColor = c; }

        public void Attach(CNode parent) { mParent = parent; }
        public void Detach() { mParent = mRoot; }
        /// <summary>The scene's root node: Attach(GetRoot()) puts the avatar back in world space.</summary>
        public CNode GetRoot() { return mRoot; }

        public void PlayCustomAnimation(string anim) { mCustomAnimation = anim; mAnimationTime = new TTime(); }
        public void RemoveCustomAnimation() { mCustomAnimation = null; }
        public void PlayDefaultAnimation(AvatarAnimationPreset preset) { mPreset = preset; mAnimationTime = new TTime(); }
        public void CacheAnimationFrames(TTime start, TTime end, TTime step) { mCacheStart = start; mCacheEnd = end; mCacheStep = step; }
        public void ClearAnimationCache() { mCacheStep = new TTime(); }
        public void SetAnimationTime(TTime time) { mAnimationTime = time; }
        public void UpdateAnimation(TTime elapsed, bool loop) { mAnimationTime += elapsed; }
    }
}
