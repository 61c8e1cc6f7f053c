/*
 * A task made of child tasks, which are added with Add and listed by Tasks.
 */
namespace Syromex.UpgradeWrap.Tasks
{
    public interface IMultiAsyncTask : IAsyncTask
    {
        void Add(IAsyncTask task);
        IAsyncTask[] Tasks { get; }
    }
}
