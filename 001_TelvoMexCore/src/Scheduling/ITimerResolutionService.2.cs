using System;
using System.Threading.Tasks;

namespace TelvoMex.Core.Scheduling
{
    public interface ITimerResolutionService
    {
        /// <summary>
        /// Runs body under the requested timer period and passes it the outcome of that request.
        /// </summary>
        Task RunWithHighResolutionAsync(TimeSpan period, Func<TimerResolutionOutcome, Task> body);
    }
}
