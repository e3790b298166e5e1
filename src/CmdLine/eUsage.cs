/*
 * Lists the three usage kinds a command line parameter is registered with.
 */
namespace CmdLine {
    public enum eUsage {
        Fixed = 0,
        Required = 1,
        Optional = 2
    }
}
