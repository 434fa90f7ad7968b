namespace UIRobotCore
{
    public interface IUIRobot
    {
        /// <summary>
        /// Retries until iTimeout milliseconds pass, and returns null when nothing matches by then.
        /// </summary>
        IUIRobotElement FindElement(string sSelector, int iTimeout = 10000);
    }
}
