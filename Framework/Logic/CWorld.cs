using System.Collections.Generic;

namespace Framework.Logic
{
    /// <summary>Registry of the entities by id; Update runs them in the order they were added.</summary>
    public static class CWorld
    {
        private static List<CEntity> sEntities = new List<CEntity>();

        public static void Init()
        {
            sEntities.Clear();
        }

        /// <summary>Adds the entity at the end; an entity already holding its id is replaced.</summary>
        public static void AddEntity(CEntity entity)
        {
            RemoveEntity(entity.GetId());
            sEntities.Add(entity);
        }

        /// <summary>Removes the entity with the id, if there is one.</summary>
        public static void RemoveEntity(int id)
        {
            sEntities.RemoveAll(e => e.GetId() == id);
        }

        /// <summary>The entity with the id, or null.</summary>
        public static CEntity GetEntity(int id)
        {
            return sEntities.Find(e => e.GetId() == id);
        }

        public static void Update(TTime elapsed)
        {
            // A copy, so entities may be added or removed while updating.
            foreach (CEntity e in sEntities.ToArray()) {
                e.Update(elapsed);
            }
        }

        public static void RemoveAllEntities()
        {
            sEntities.Clear();
        }
    }
}
