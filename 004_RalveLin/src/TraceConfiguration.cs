/*
 * Keeps the DDevice given at construction and stores nothing else.
 */
namespace RalveLin
{
    public class TraceConfiguration
    {
        DDevice Device;
        public TraceConfiguration(DDevice Device)
        { 
            this.Device = Device; 
        }
    }
}
