/*
 * Two command kinds, Read and Write, as a public enum.
 */
namespace RalveLin
{
    public enum CANOpenOverEtherCommands { Read, Write };
}
