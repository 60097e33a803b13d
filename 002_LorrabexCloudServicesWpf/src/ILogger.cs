/*
 * Logging contract whose two calls each take a source label and message text.
 */
namespace Lorrabex.CloudServices.Wpf
{
    public interface ILogger
    {
        void Write(string source, string message);
        void Trace(string source, string message);
    }
}
