// Stand-in for DawnLib (namespace Dawn): the moon info it lists and the step that decides which
// moons the terminal's catalogue shows.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Dawn
{
    public class DawnMoonInfo
    {
        public SelectableLevel Level { get; set; }
    }

    public class VisibleFilterStep
    {
        // DawnLib hides moons that its purchase rules lock; none are locked here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerable<DawnMoonInfo> Filter(IEnumerable<DawnMoonInfo> moons)
        {
            return moons;
        }
    }
}
