namespace IBM_Notes
{
    class Program
    {
        /// <summary>
        /// IBM_NotesProxy.exe, started by SimplePipeRpc.Create with the handles of the parent's
        /// outgoing and incoming pipes; serves IBM_Notes until the parent closes them.
        /// </summary>
        static void Main(string[] args)
        {
            SimplePipeRpc.ServerForever<IBM_Notes>(new IBM_Notes(), args[0], args[1]);
        }
    }
}
