/*
 * Gives the operating system's architecture, which can differ from the running process's own.
 */
namespace Evritra.VantageService.Utilities.DeviceInformation
{
    using System.Runtime.InteropServices;

    public static class Device
    {
        public static class Processor
        {
            public static Architecture ProcessorArchitecture => RuntimeInformation.OSArchitecture;
        }
    }
}
