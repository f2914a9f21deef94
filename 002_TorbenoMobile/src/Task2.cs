/*
 * Provides one shared, already-completed Task, built from Task.FromResult(0), for reuse.
 */
using System.Threading.Tasks;

namespace Torbeno.Mobile
{
    public class Task2
    {
        public Task2()
        { }

        public static readonly Task CompletedTask = Task.FromResult(0);
    }
}
