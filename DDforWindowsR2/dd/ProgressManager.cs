namespace dd
{
    /// <summary>
    /// Receives the progress of a Dd operation. Dd sets TotalSize and calls Initialize once before
    /// any byte moves, then sets CurrentSize and calls Update as blocks are done. Both calls are
    /// made through the synchronization context of the thread that started the operation, so a
    /// window's controls can be touched from them.
    /// </summary>
    public abstract class ProgressManager
    {
        public long TotalSize { get; set; }

        public long CurrentSize { get; set; }

        public abstract void Initialize();

        public abstract void Update();
    }
}
