namespace DSASharedContracts
{
    /// <summary>
    /// Control of a running tray.
    /// </summary>
    public interface ITrayControl
    {
        void Stop();
    }
}
