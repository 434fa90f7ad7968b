using System;

namespace UIRobotCore
{
    /// <summary>
    /// Waits iDelayBefore when created and iDelayAfter when disposed; the engine's stop ends
    /// either wait early.
    /// </summary>
    public class AutoDelay : IDisposable
    {
        private readonly int _after;

        public AutoDelay(int before, int after)
        {
            _after = after;
            UIRobot.InterruptibleDelay(before);
        }

        public void Dispose()
        {
            UIRobot.InterruptibleDelay(_after);
        }
    }
}
