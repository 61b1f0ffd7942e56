/*
 * Log levels INFO, WARN, ERRO, CRIT and DEBG, valued zero to four.
 */
namespace TorbeLor.Core {
    public enum LogLevel { INFO, WARN, ERRO, CRIT, DEBG }
}
