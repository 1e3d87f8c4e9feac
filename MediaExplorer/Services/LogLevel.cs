/*
 * Log verbosity levels, from errors only to detailed output.
 */
namespace MediaExplorer.Services;

public enum LogLevel
{
    Error,
    Normal,
    Detailed
}
