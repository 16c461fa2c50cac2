/*
 * Registers the add-on with the game; it adds no behavior.
 */
using Verse;

namespace AIBreakRecorder
{
    public class RecorderMod : Mod
    {
        public RecorderMod(ModContentPack content) : base(content) { }
    }
}
