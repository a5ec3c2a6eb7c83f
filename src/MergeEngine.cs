/*
 * Cancel sets a shared flag, and progress and completion reach subscribers through three events.
 */
using System;

namespace KitFlow
{
    public partial class MergeEngine
    {
        /// <summary>
        /// Volatile, so a set by Cancel on one thread is seen by reads on others.
        /// </summary>
        volatile bool _cancelled;

        public event Action<int, int, string> ProgressChanged;
        public event Action<string, int, string> NestingProgressChanged;
        public event Action<bool, string> Completed;

        public void Cancel() => _cancelled = true;
    }
}
