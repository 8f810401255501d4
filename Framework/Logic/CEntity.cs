namespace Framework.Logic
{
    /// <summary>Something in the world with an id, updated once per frame by CWorld.</summary>
    public class CEntity
    {
        private readonly int mId;

        public CEntity(int id)
        {
            mId = id;
        }

        public int GetId()
        {
            return mId;
        }

        public virtual void Update(TTime elapsed)
        {
        }
    }
}
