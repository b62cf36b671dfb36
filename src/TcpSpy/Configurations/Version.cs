/*
 * Names the program's editions; Core.Version always returns Evaluation.
 */
namespace Daldevel.TcpSpy.Configurations
{
    public enum Version
    {
        Evaluation
    }
}
