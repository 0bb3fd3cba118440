/*
 * Messages about a render's progress and outcome. The completion messages carry no data. The
 * others carry auto-save data, an error's name with whether it is critical, or an iteration number
 * with its progress.
 */
using FireRender.Types.Data;

namespace FireRender.Types.Events
{
    public class RenderCompletionChanged
    {
    }

    public class RenderComplete
    {
    }

    public class RenderAutoSave
    {
        public AutoSaveData Data { get; }

        public RenderAutoSave(AutoSaveData data)
        {
            Data = data;
        }
    }

    public class RenderError
    {
        public string Name { get; }
        public bool IsCritical { get; }

        public RenderError(string name, bool isCritical)
        {
            Name = name;
            IsCritical = isCritical;
        }
    }

    public class IterationComplete
    {
        public int Iteration { get; }
        public float Progress { get; }

        public IterationComplete(int iteration, float progress)
        {
            Iteration = iteration;
            Progress = progress;
        }
    }
}
