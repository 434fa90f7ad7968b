namespace IBM_Notes
{
    /// <summary>
    /// Tells whether the robot run was stopped; polled while a call to the helper is pending.
    /// </summary>
    public delegate bool EltaRenStopState();
}
