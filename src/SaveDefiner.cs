using System.Linq;
using TaleWorlds.SaveSystem;

namespace BetterPlayerKingdom
{
    /// <summary>
    /// Registers the mod's saveable types under a base id that must not clash with other mods'
    /// definers.
    /// </summary>
    public class SaveDefiner : SaveableTypeDefiner
    {
        /// <summary>
        ///     Create definer with unique ID number
        /// </summary>
        public SaveDefiner() : base(1436500001) { }


        /// <summary>
        ///     Ids must be different from others!
        /// </summary>
        protected override void DefineClassTypes()
        {
            // The local id 1 is added to the definer's base id, so it must stay unique within this
            // definer.
            AddClassDefinition(typeof(CustomKnight), 1);
        }

        protected override void DefineContainerDefinitions()
        {
        }
    }
}
