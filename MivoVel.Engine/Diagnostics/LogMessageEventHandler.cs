/*
 * Declares the callback signature that receives one log message's arguments.
 */
namespace MivoVel.Engine.Diagnostics
{
    public delegate void LogMessageEventHandler(LogMessageEventArgs e);
}
