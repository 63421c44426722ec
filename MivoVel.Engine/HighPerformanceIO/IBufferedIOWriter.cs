/*
 * Declares a writer contract: queue buffers, with a boolean result, and flush.
 */
namespace MivoVel.Engine.HighPerformanceIO
{
    public interface IBufferedIOWriter
    {
        bool QueueWrite(BufferedIO buffer);
        void Flush();
    }
}
